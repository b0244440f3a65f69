/*
 * Ties a Corel document to a company, customer and product, optionally down to one order line, by
 * storing this object as JSON in a document property. Read prefers that stored property and
 * otherwise derives IDs from the file's folder path under one of the given roots. Write stores the
 * link, and SaveAs writes it and then saves, restoring the previous property and dirty flag if
 * either step throws.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using Corel.Interop.VGCore;

namespace VallaBex.Addin
{
    internal sealed class DesignDocumentLink
    {
        internal const string PropertyName = "VallaBex.ProductLink.v1";
        public Guid CompanyId { get; set; }
        public Guid CustomerId { get; set; }
        public Guid ProductId { get; set; }
        public string CustomerName { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public string DocumentKind { get; set; }
        public Guid? DocumentId { get; set; }
        public string LineId { get; set; }
        public string VoucherNo { get; set; }
        public int LineNo { get; set; }
        public string LineText { get; set; }
        // Folder names of a link read from the file's path ({root}\{company}\{customer}\{product}\file):
        // GUIDs in the older scheme, company name / customer code / product code today. Not written to the document.
        internal string CompanyFolder, CustomerFolder, ProductFolder;
        internal bool HasOrderLine { get { return !string.IsNullOrWhiteSpace(LineId); } }
        /// <summary>
        /// Two lines count as the same only if both kind and ID match, e.g. kind "Order" with ID
        /// "17" gives "Order:17".
        /// </summary>
        internal string LineKey { get { return HasOrderLine ? DocumentKind + ":" + LineId : null; } }
        /// <summary>
        /// Falls back to DocumentKind when VoucherNo is null, e.g. "Order/3 Front panel".
        /// </summary>
        internal string LineDisplay { get { return HasOrderLine ? (VoucherNo ?? DocumentKind) + "/" + LineNo + (string.IsNullOrWhiteSpace(LineText) ? "" : " " + LineText) : null; } }

        /// <summary>
        /// Path-derived links fail this check when a folder name is not a GUID in "N" form.
        /// </summary>
        internal bool Valid { get { return CompanyId != Guid.Empty && CustomerId != Guid.Empty && ProductId != Guid.Empty; } }
        /// <summary>
        /// Adds the line key only when there is one, so a product-level link and a line-level link
        /// for the same product get different keys.
        /// </summary>
        internal string Key { get { return CompanyId.ToString("N") + "/" + CustomerId.ToString("N") + "/" + ProductId.ToString("N") + (HasOrderLine ? "/" + LineKey : ""); } }
        internal string Display { get { return (CustomerName ?? ("Müşteri kimliği: " + CustomerId)) + " → " + ProductCode + " " + (ProductName ?? ("Ürün kimliği: " + ProductId)) + (HasOrderLine ? " • " + LineDisplay : ""); } }

        internal static DesignDocumentLink Read(Document document, params string[] roots)
        {
            if (document.Properties.Exists(PropertyName, 0))
            {
                var link = new JavaScriptSerializer().Deserialize<DesignDocumentLink>((string)document.Properties[PropertyName, 0]);
                if (link == null || !link.Valid) throw new InvalidOperationException("Dosyanın ürün bağlantısı geçersiz. Seçili ürünle yeniden eşleştirin.");
                return link;
            }
            // With no stored property the result may be null or a link that is not Valid; this
            // path does not check Valid.
            return FromPath(document.FullFileName, roots);
        }

        internal static DesignDocumentLink FromPath(string file, params string[] roots)
        {
            if (string.IsNullOrWhiteSpace(file)) return null;
            foreach (var raw in roots)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Trimming and then adding one separator makes "C:\a" and "C:\a\" match alike and
                // keeps "C:\ab\..." from matching root "C:\a".
                var root = Path.GetFullPath(raw).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var prefix = root + Path.DirectorySeparatorChar;
                var fullFile = Path.GetFullPath(file);
                if (!fullFile.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                var parts = fullFile.Substring(prefix.Length).Split(Path.DirectorySeparatorChar);
                // Requires company, customer and product folders plus the file name, so files
                // nested deeper or shallower are skipped.
                if (parts.Length != 4) continue;
                // A failed parse leaves Guid.Empty, while the raw folder names are still kept.
                Guid.TryParseExact(parts[0], "N", out Guid company); Guid.TryParseExact(parts[1], "N", out Guid customer); Guid.TryParseExact(parts[2], "N", out Guid product);
                return new DesignDocumentLink { CompanyId = company, CustomerId = customer, ProductId = product, CompanyFolder = parts[0], CustomerFolder = parts[1], ProductFolder = parts[2] };
            }
            return null;
        }

        internal void Write(Document document)
        {
            if (!Valid) throw new InvalidOperationException("Firma, müşteri ve ürün kimlikleri bulunamadı.");
            document.Properties[PropertyName, 0] = new JavaScriptSerializer().Serialize(this);
            document.Dirty = true;
        }

        internal void SaveAs(Corel.Interop.VGCore.Application application, string path)
        {
            Document document = application.ActiveDocument;
            bool existed = document.Properties.Exists(PropertyName, 0);
            bool dirty = document.Dirty;
            // Snapshots the old value and dirty flag so a failed save leaves the document as it
            // was.
            object old = existed ? document.Properties[PropertyName, 0] : null;
            try
            {
                Write(document);
                CorelDocumentOperations.SaveDesign(application, path);
            }
            catch
            {
                if (existed) document.Properties[PropertyName, 0] = old;
                else if (document.Properties.Exists(PropertyName, 0)) document.Properties.Delete(PropertyName, 0);
                document.Dirty = dirty;
                throw;
            }
        }
    }
}
