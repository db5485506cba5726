/*
 * Holds the resource keys for the price-list printing screen as static readonly fields. Each field
 * is made once by ResourceKey.For from a string beginning with "print-price-lists.". Callers use
 * the fields, so the string is the key value and the field name is only how code reaches it. The
 * dashed comments split the keys into step titles, saved setups, group tiles and categories,
 * search, page and preview, create and document text, file and report, refusals, the
 * choose-individually list, and the closing bar and keys. The prefix differs from the one in
 * PriceListsStringKeys, so same-named fields such as SearchName, ColumnProduct or KeyEscape are
 * different keys.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation
{
    /// <summary>The shop › printing › price-list editor screen's own keys.</summary>
    [EditionFeature(Feature.PrintPriceLists)]
    public static class PrintPriceListsStringKeys
    {
        //        ------- step titles ---------------------------------
        public static readonly ResourceKey Step1 = ResourceKey.For("print-price-lists.step1");
        /// <summary>
        /// Step1 to Step3 differ only in their final digit, "step1" to "step3", directly under the
        /// prefix.
        /// </summary>
        public static readonly ResourceKey Step2 = ResourceKey.For("print-price-lists.step2");
        public static readonly ResourceKey Step3 = ResourceKey.For("print-price-lists.step3");

        /// <summary>
        /// SavedSetups is "print-price-lists.saved-setups", and the seven keys after it extend that
        /// string with a dot. For example, SaveSetup is "print-price-lists.saved-setups.save".
        /// </summary>
        public static readonly ResourceKey SavedSetups = ResourceKey.For("print-price-lists.saved-setups");

        public static readonly ResourceKey SaveSetup = ResourceKey.For("print-price-lists.saved-setups.save");

        public static readonly ResourceKey NoSetups = ResourceKey.For("print-price-lists.saved-setups.none");

        public static readonly ResourceKey RemoveSetup = ResourceKey.For("print-price-lists.saved-setups.remove");

        public static readonly ResourceKey SetupApplied = ResourceKey.For("print-price-lists.saved-setups.applied");

        public static readonly ResourceKey SetupSaved = ResourceKey.For("print-price-lists.saved-setups.saved");

        public static readonly ResourceKey SetupName = ResourceKey.For("print-price-lists.saved-setups.name");

        /// <summary>
        /// SetupNameAll is "saved-setups.name-all", a hyphenated sibling of SetupName's
        /// "saved-setups.name" rather than a child of it.
        /// </summary>
        public static readonly ResourceKey SetupNameAll = ResourceKey.For("print-price-lists.saved-setups.name-all");

        //        ------- the customer group tiles --------
        public static readonly ResourceKey Retail = ResourceKey.For("print-price-lists.tile.retail");

        /// <summary>
        /// Retail, RetailLine, GroupLine and GroupLineNone use "print-price-lists.tile.", though
        /// the field names omit Tile. TilesName maps to the singular "tile.name".
        /// </summary>
        public static readonly ResourceKey RetailLine = ResourceKey.For("print-price-lists.tile.retail-line");

        public static readonly ResourceKey GroupLine = ResourceKey.For("print-price-lists.tile.group-line");
        public static readonly ResourceKey GroupLineNone = ResourceKey.For("print-price-lists.tile.group-line-none");

        public static readonly ResourceKey TilesName = ResourceKey.For("print-price-lists.tile.name");

        /// <summary>
        /// Subcategories, Uncategorised and CategoriesName share "print-price-lists.categories.".
        /// </summary>
        public static readonly ResourceKey Subcategories = ResourceKey.For("print-price-lists.categories.subcategories");
        public static readonly ResourceKey Uncategorised = ResourceKey.For("print-price-lists.categories.uncategorised");
        public static readonly ResourceKey CategoriesName = ResourceKey.For("print-price-lists.categories.name");

        //        ------- search and choose --------------------------
        public static readonly ResourceKey Search = ResourceKey.For("print-price-lists.search");
        /// <summary>
        /// Search is the bare "print-price-lists.search". SearchName and SearchClear attach to it
        /// with hyphens, "search-name" and "search-clear", not with a dot.
        /// </summary>
        public static readonly ResourceKey SearchName = ResourceKey.For("print-price-lists.search-name");
        public static readonly ResourceKey SearchClear = ResourceKey.For("print-price-lists.search-clear");
        /// <summary>
        /// AnyBrand here is "brand.any", while the AnyBrand of PriceListsStringKeys is
        /// "pricelists.filter.any-brand". The class name decides which string a reference gets.
        /// </summary>
        public static readonly ResourceKey AnyBrand = ResourceKey.For("print-price-lists.brand.any");
        public static readonly ResourceKey BrandName = ResourceKey.For("print-price-lists.brand.name");
        /// <summary>
        /// OnlyInStock and IncludeArchived map to the shorter "in-stock" and "archived". Their
        /// field names carry words the strings do not.
        /// </summary>
        public static readonly ResourceKey OnlyInStock = ResourceKey.For("print-price-lists.in-stock");
        public static readonly ResourceKey IncludeArchived = ResourceKey.For("print-price-lists.archived");

        /// <summary>
        /// The result keys share "print-price-lists.result.". ChooseIndividually is
        /// "result.choose", which keeps it apart from the "choose." list keys further down.
        /// </summary>
        public static readonly ResourceKey ResultProducts = ResourceKey.For("print-price-lists.result.products");
        public static readonly ResourceKey ResultLeftOut = ResourceKey.For("print-price-lists.result.left-out");
        public static readonly ResourceKey ResultNoPrice = ResourceKey.For("print-price-lists.result.no-price");
        public static readonly ResourceKey ChooseIndividually = ResourceKey.For("print-price-lists.result.choose");

        /// <summary>
        /// TitleField, ByCategory and ShowDate use "print-price-lists.page.", while the preview
        /// keys use "print-price-lists.preview.".
        /// </summary>
        public static readonly ResourceKey TitleField = ResourceKey.For("print-price-lists.page.title");
        public static readonly ResourceKey ByCategory = ResourceKey.For("print-price-lists.page.by-category");
        public static readonly ResourceKey ShowDate = ResourceKey.For("print-price-lists.page.show-date");
        public static readonly ResourceKey PreviewHeading = ResourceKey.For("print-price-lists.preview.heading");
        /// <summary>
        /// PreviewPageOf ("preview.page-of") and DocPageOf ("doc.page-of") are two separate keys
        /// with the same tail under different segments.
        /// </summary>
        public static readonly ResourceKey PreviewPageOf = ResourceKey.For("print-price-lists.preview.page-of");
        public static readonly ResourceKey PreviewPrevious = ResourceKey.For("print-price-lists.preview.previous");
        public static readonly ResourceKey PreviewNext = ResourceKey.For("print-price-lists.preview.next");

        //        ------- create -------------------------------------
        public static readonly ResourceKey CreateSummary = ResourceKey.For("print-price-lists.create.summary");
        /// <summary>
        /// Create is "print-price-lists.create" and CreateSummary is its dotted child
        /// "create.summary". Both are in use as distinct keys.
        /// </summary>
        public static readonly ResourceKey Create = ResourceKey.For("print-price-lists.create");

        /// <summary>
        /// Empty is the bare "print-price-lists.empty", one segment after the prefix.
        /// </summary>
        public static readonly ResourceKey Empty = ResourceKey.For("print-price-lists.empty");

        /// <summary>
        /// The document keys from NoteIncludesTax to DefaultTitle all use "print-price-lists.doc.".
        /// The field names only sometimes start with Doc.
        /// </summary>
        public static readonly ResourceKey NoteIncludesTax = ResourceKey.For("print-price-lists.doc.note-includes-tax");
        public static readonly ResourceKey NoteSomeExcludeTax = ResourceKey.For("print-price-lists.doc.note-some-exclude-tax");

        public static readonly ResourceKey DocDate = ResourceKey.For("print-price-lists.doc.date");

        public static readonly ResourceKey DocPageOf = ResourceKey.For("print-price-lists.doc.page-of");

        public static readonly ResourceKey DocPerUnit = ResourceKey.For("print-price-lists.doc.per-unit");

        public static readonly ResourceKey DocNoCategory = ResourceKey.For("print-price-lists.doc.no-category");

        /// <summary>
        /// DefaultTitle lives under "doc." even though its field name has no Doc prefix.
        /// </summary>
        public static readonly ResourceKey DefaultTitle = ResourceKey.For("print-price-lists.doc.default-title");

        //        ------- file and report -----------------------------------
        public static readonly ResourceKey FileName = ResourceKey.For("print-price-lists.file.name");
        /// <summary>
        /// FileName and FileType share "print-price-lists.file.".
        /// </summary>
        public static readonly ResourceKey FileType = ResourceKey.For("print-price-lists.file.type");

        /// <summary>
        /// SavedOpened, SavedNoViewer and SavedNoViewerNoFolder use "print-price-lists.saved.".
        /// This is a different segment from the "saved-setups." keys above.
        /// </summary>
        public static readonly ResourceKey SavedOpened = ResourceKey.For("print-price-lists.saved.opened");
        public static readonly ResourceKey SavedNoViewer = ResourceKey.For("print-price-lists.saved.no-viewer");
        public static readonly ResourceKey SavedNoViewerNoFolder = ResourceKey.For("print-price-lists.saved.no-viewer-no-folder");

        //        ------- the refusals, blunt and re-readable -------------
        public static readonly ResourceKey RefusedFile = ResourceKey.For("print-price-lists.refused.file");
        /// <summary>
        /// NotPermitted and GroupUnavailable are stored as "refused.not-permitted" and
        /// "refused.group". Their field names do not match their strings.
        /// </summary>
        public static readonly ResourceKey NotPermitted = ResourceKey.For("print-price-lists.refused.not-permitted");
        public static readonly ResourceKey GroupUnavailable = ResourceKey.For("print-price-lists.refused.group");
        public static readonly ResourceKey RefusedNothing = ResourceKey.For("print-price-lists.refused.nothing");

        /// <summary>
        /// UnsupportedProducts, UnsupportedHeader and LeaveOut share
        /// "print-price-lists.unsupported."; LeaveOut maps to "unsupported.leave-out".
        /// </summary>
        public static readonly ResourceKey UnsupportedProducts = ResourceKey.For("print-price-lists.unsupported.products");
        public static readonly ResourceKey UnsupportedHeader = ResourceKey.For("print-price-lists.unsupported.header");
        public static readonly ResourceKey LeaveOut = ResourceKey.For("print-price-lists.unsupported.leave-out");

        //        ------- choose individually ----------------
        public static readonly ResourceKey ChooseTitle = ResourceKey.For("print-price-lists.choose.title");
        public static readonly ResourceKey ChooseSearch = ResourceKey.For("print-price-lists.choose.search");
        public static readonly ResourceKey ChooseMatches = ResourceKey.For("print-price-lists.choose.matches");
        /// <summary>
        /// The four column keys sit three segments deep, "choose.column.product" and so on, under
        /// the choose segment.
        /// </summary>
        public static readonly ResourceKey ColumnProduct = ResourceKey.For("print-price-lists.choose.column.product");
        public static readonly ResourceKey ColumnCategory = ResourceKey.For("print-price-lists.choose.column.category");
        public static readonly ResourceKey ColumnUnit = ResourceKey.For("print-price-lists.choose.column.unit");
        public static readonly ResourceKey ColumnPrice = ResourceKey.For("print-price-lists.choose.column.price");
        /// <summary>
        /// ChooseFoot and ChooseTick complete the "print-price-lists.choose." group.
        /// </summary>
        public static readonly ResourceKey ChooseFoot = ResourceKey.For("print-price-lists.choose.foot");
        public static readonly ResourceKey ChooseTick = ResourceKey.For("print-price-lists.choose.tick");

        //        ------- the bar, the failure, the keys ---------------
        public static readonly ResourceKey Done = ResourceKey.For("print-price-lists.done");
        /// <summary>
        /// Done and Cancel are bare segments directly after the prefix.
        /// </summary>
        public static readonly ResourceKey Cancel = ResourceKey.For("print-price-lists.cancel");
        /// <summary>
        /// KeyEnter and KeyEscape share "print-price-lists.key."; KeyEscape also exists in
        /// PriceListsStringKeys with a "pricelists." string.
        /// </summary>
        public static readonly ResourceKey KeyEnter = ResourceKey.For("print-price-lists.key.enter");
        public static readonly ResourceKey KeyEscape = ResourceKey.For("print-price-lists.key.escape");

        /// <summary>
        /// SubTitle, SubLead and SubNone are the only keys under "print-price-lists.sub.".
        /// </summary>
        public static readonly ResourceKey SubTitle = ResourceKey.For("print-price-lists.sub.title");
        public static readonly ResourceKey SubLead = ResourceKey.For("print-price-lists.sub.lead");
        public static readonly ResourceKey SubNone = ResourceKey.For("print-price-lists.sub.none");
    }
}
