-- 0437_product_images: product images.

CREATE TABLE product_image (
  uid BLOB NOT NULL PRIMARY KEY,
  hash TEXT,
  media_type TEXT,
  byte_length INTEGER,
  data BLOB
);
