using System.Security.Cryptography;
using System.Text;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Parties;

/// <summary>
/// How "this customer was also bought from" reconstructs its seller identity (un-pinned 11.4), with no
/// mutable mapping table: <c>customer → supplier uuid</c> is a pure function of the customer's uid,
/// and the link's own uid is another, so two installs asking about the same customer — or the same
/// install asking twice — converge on the same seller and the same link.
/// </summary>
/// <remarks>
/// <para>
/// The customer is addressed by uid and <see cref="PartyLink"/> joins on uid, so a renamed customer —
/// CNIC edit included — still maps to the same seller. With a deterministic uid there are no two
/// supplier rows for one customer.
/// </para>
/// <para>
/// The derivation is a name-based uuid: SHA-256 over a namespace prefix, the key and an extra part,
/// truncated to 16 bytes with the version-8 and variant bits set.
/// </para>
/// </remarks>
public static class CustomerSellerIdentity
{
    // Four private namespaces, disjoint by construction (distinct ASCII prefixes hashed with the
    // same key and separator, so no two derivations can ever name the same string).
    private const string SupplierNamespace = "talrovia.customer-seller/supplier/";
    /// <summary>
    /// Changing any prefix changes every uid derived from it, so installs would stop converging on
    /// the same seller and link for one customer.
    /// </summary>
    private const string LinkNamespace = "talrovia.customer-seller/link/";

    // These derive the uid of a party's OWN phone: the number is hashed with its owner by the same
    // rule as every other identity, so a customer's phone and a seller's are never one row.
    private const string CustomerPhoneNamespace = "talrovia.customer-seller/customer-phone/";
    /// <summary>
    /// The owner's uid goes into the hash, so one phone number gives different uids under different
    /// owners and between the customer and supplier sides.
    /// </summary>
    private const string SupplierPhoneNamespace = "talrovia.customer-seller/supplier-phone/";

    /// <summary>The seller uid for one customer — a pure function of the customer's uid.</summary>
    public static Guid SupplierUidOf(Guid customerUid)
    {
        // The empty extra still leaves the separator in place, so the hashed text ends with the
        // slash.
        return Derive(SupplierNamespace, customerUid, string.Empty);
    }

    /// <summary>The link uid for one customer — a pure function of the customer's uid.</summary>
    public static Guid LinkUidOf(Guid customerUid)
    {
        return Derive(LinkNamespace, customerUid, string.Empty);
    }

    /// <summary>
    /// The uid of a party's OWN phone: the owner is the customer or the seller, so a customer's phone
    /// and a seller's CAN hold the same number distinctly. Derived by the same deterministic rule as
    /// every other identity.
    /// </summary>
    public static Guid PhoneUidOf(Guid ownerUid, string canonical, bool ofSupplier)
    {
        ArgumentNullException.ThrowIfNull(canonical);
        // The canonical number is hashed as given, so two spellings of one number give two uids
        // unless the caller canonicalises first.
        return Derive(ofSupplier ? SupplierPhoneNamespace : CustomerPhoneNamespace, ownerUid, canonical);
    }

    /// <summary>
    /// The seller record for one deterministic uid, built from the customer's name, primary phone,
    /// email and NTN.
    /// </summary>
    public static Supplier SupplierFor(Guid supplierUid, Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);
        CustomerPhone? primary = customer.PrimaryPhone;
        // An empty typed primary phone is treated as none, giving a supplier with no phones.
        string? phone = primary.HasValue && primary.Value.Typed is { Length: > 0 } typed ? typed : null;
        return SupplierFor(supplierUid, customer.Name, customer.NameUrdu, phone, customer.Email, customer.Ntn);
    }

    /// <summary>
    /// The seller record for one deterministic uid from loose contact fields: the single constructor
    /// every customer-seller creation goes through, so a field added later lands in one place rather
    /// than at each call site. The record is active and marked as a customer seller.
    /// </summary>
    public static Supplier SupplierFor(
        Guid supplierUid, string name, string nameUrdu, string? primaryPhone, string? email, string? ntn)
    {
        return new Supplier(
            supplierUid,
            null,
            name,
            nameUrdu,
            string.Empty,
            string.Empty,
            primaryPhone is { Length: > 0 }
                ? new[] { SupplierPhone.Of(primaryPhone, true) }
                : Array.Empty<SupplierPhone>(),
            email,
            string.Empty,
            string.Empty,
            SupplierIdentifiers.NormaliseTaxNumber(ntn),
            string.Empty,
            0,
            0,
            string.Empty,
            SupplierStatus.Active,
            CustomerSeller: true);
    }

    // Name-based uuid: take the first 16 bytes of SHA-256(space ++ key ++ "/" ++ extra), then set the
    // version-8 and variant bits.
    private static Guid Derive(string space, Guid key, string extra)
    {
        // The key is written as 32 hex digits without hyphens, so the hashed text does not depend
        // on how the Guid would otherwise be formatted.
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(space + key.ToString("N") + "/" + extra));
        var bytes = digest.AsSpan(0, 16);
        // Byte 6's top nibble becomes 8, marking version 8; for example a byte of 0x3C becomes
        // 0x8C.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x80);
        // Byte 8's top two bits become 10, the RFC variant; for example 0xFF becomes 0xBF.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        // Reading the bytes as big-endian makes the Guid's text form follow the digest order
        // instead of .NET's mixed-endian layout.
        return new Guid(bytes, bigEndian: true);
    }
}
