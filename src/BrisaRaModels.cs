/*
 * Defines the data shapes for an add-in that talks to a web API: product summaries, sales line
 * drafts that compute their own totals, lookup schemas for product creation, create and update
 * requests, attribute selections and design price requests. BrisaRaApiSettings keeps connection,
 * folder and storage options in a per-user encrypted file; Load and Save must agree on one fixed
 * line order, one field per line. PdfReport and its helper classes collect counts and flags from a
 * PDF inspection and derive repair, flatten and convert-to-curves suggestions from them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace VallaBex.Addin {
	sealed class BrisaRaImagePayload { public string ContentType { get; set; } public string Data { get; set; } }
	sealed class BrisaRaProductSummary { public Guid ProductId { get; set; } public string Name { get; set; } public string Code { get; set; } public decimal SalesRate { get; set; } public decimal TaxRate { get; set; } public string ReferenceCurrencyCode { get; set; } public decimal? BaseSalesPriceInRefCurrency { get; set; } public decimal? ExchangeRate { get; set; }
		/// <summary>
		/// Null Code or Name concatenates as empty text, so the display string never throws.
		/// </summary>
		public override string ToString() { return Code + "  " + Name; } }

	sealed class BrisaRaSalesLineDraft {
		public bool PriceFromExchangeRate { get; set; } = true;
		public BrisaRaProductSummary Product { get; set; } public decimal Quantity { get; set; } public decimal? UnitPrice { get; set; } public decimal DiscountPercent { get; set; } public Guid? TaxId { get; set; } public decimal? TaxRateOverride { get; set; } public string Description { get; set; }
		/// <summary>
		/// Rate and TaxRate fall back to the product's values when no override is set, so Product
		/// must be non-null unless both overrides are set. Each stage rounds to 2 places away from
		/// zero before the next uses it: Quantity 3 at Rate 12.345 gives Gross 37.035 → 37.04, 10%
		/// Discount 3.704 → 3.70, Net 33.34, 20% Vat 6.668 → 6.67, Total 40.01.
		/// </summary>
		public decimal Rate { get { return UnitPrice ?? Product.SalesRate; } } public decimal TaxRate { get { return TaxRateOverride ?? Product.TaxRate; } } public decimal Gross { get { return System.Math.Round(Quantity * Rate, 2, MidpointRounding.AwayFromZero); } } public decimal Discount { get { return System.Math.Round(Gross * DiscountPercent / 100m, 2, MidpointRounding.AwayFromZero); } } public decimal Net { get { return Gross - Discount; } } public decimal Vat { get { return System.Math.Round(Net * TaxRate / 100m, 2, MidpointRounding.AwayFromZero); } } public decimal Total { get { return Net + Vat; } }
		/// <summary>
		/// Without a reference currency code the text is just "TL"; otherwise it is the code, a
		/// multiplication sign and the exchange rate to 4 decimals in the current culture, with a
		/// missing rate shown as zero.
		/// </summary>
		public string CurrencyRateText { get { return string.IsNullOrWhiteSpace(Product.ReferenceCurrencyCode) ? "TL" : Product.ReferenceCurrencyCode + " × " + (Product.ExchangeRate ?? 0).ToString("N4"); } } }

	/// <summary>
	/// One lookup shape serves taxes, units, groups, brands, recipes and products, so Value, Price,
	/// PriceType and Variants may be left unset; ToString yields empty text for a null Name so list
	/// controls can show it.
	/// </summary>
	sealed class BrisaRaLookupItem { public Guid Id { get; set; } public Guid? ParentId { get; set; } public string Name { get; set; } public decimal? Value { get; set; } public decimal? Price { get; set; } public string PriceType { get; set; } public List<BrisaRaRecipeVariant> Variants { get; set; } public override string ToString() { return Name ?? ""; } }
	sealed class BrisaRaNewProductSchema { public string SuggestedProductCode { get; set; } public List<BrisaRaLookupItem> CustomizableProducts { get; set; } public List<BrisaRaLookupItem> Taxes { get; set; } public List<BrisaRaLookupItem> Units { get; set; } public List<BrisaRaLookupItem> Groups { get; set; } public List<BrisaRaLookupItem> Brands { get; set; } public List<BrisaRaLookupItem> Recipes { get; set; } public List<BrisaRaLookupItem> RecipeVariants { get; set; } public List<BrisaRaCurrencyRate> ReferenceCurrencies { get; set; } }
	/// <summary>
	/// Display text prefers DisplayName, then Code, then empty text.
	/// </summary>
	sealed class BrisaRaCurrencyRate { public string Code { get; set; } public decimal Rate { get; set; } public string DisplayName { get; set; } public string SourceDescription { get; set; } public string RateUpdatedAt { get; set; } public override string ToString() { return string.IsNullOrWhiteSpace(DisplayName) ? (Code ?? "") : DisplayName; } }
	sealed class BrisaRaProductCreateRequest { public bool IsEcommerce { get; set; } = true; public bool AutoPrice { get; set; } public decimal WidthMm { get; set; } public decimal HeightMm { get; set; } public Guid TemplateProductId { get; set; } public List<BrisaRaAttributeSelection> Attributes { get; set; } public Guid CustomerId { get; set; } public string ProductName { get; set; } public string ProductCode { get; set; } public Guid GroupId { get; set; } public Guid BrandId { get; set; } public Guid UnitId { get; set; } public Guid TaxId { get; set; } public decimal PurchaseRate { get; set; } public decimal SalesRate { get; set; } public string Description { get; set; } public string ImageUrl { get; set; } public string ReferenceCurrencyCode { get; set; } public decimal? BaseSalesPriceInRefCurrency { get; set; } public bool IsAutoAssemble { get; set; } public Guid? DefaultBomMasterId { get; set; } public Guid? DefaultBomVariantId { get; set; } }

	sealed class BrisaRaMediaUpload { public string CdnUrl { get; set; } }

	sealed class BrisaRaProductUpdateRequest { public string ProductName { get; set; } public string ProductCode { get; set; } public decimal SalesRate { get; set; } public string Description { get; set; } public string ImageUrl { get; set; } public string ReferenceCurrencyCode { get; set; } public decimal? BaseSalesPriceInRefCurrency { get; set; } }

	sealed class BrisaRaSalesDocumentRequest { public Guid CustomerId { get; set; } public string Date { get; set; } public string ValidityDate { get; set; } public string Narration { get; set; } public decimal BillDiscountPercent { get; set; } public string IdempotencyKey { get; set; } public List<BrisaRaSalesDocumentLineRequest> Lines { get; set; } }
	/// <summary>
	/// Carries the same line inputs as BrisaRaSalesLineDraft with the product reduced to its id;
	/// the computed amounts are not sent.
	/// </summary>
	sealed class BrisaRaSalesDocumentLineRequest { public Guid ProductId { get; set; } public decimal Quantity { get; set; } public decimal? UnitPrice { get; set; } public decimal DiscountPercent { get; set; } public Guid? TaxId { get; set; } public string LineDescription { get; set; } }
	/// <summary>
	/// One result shape covers both document and product creation, so only the fields for the call
	/// made are expected to be filled.
	/// </summary>
	sealed class BrisaRaCreateResult { public Guid DocumentId { get; set; } public Guid ProductId { get; set; } public string ProductCode { get; set; } public string VoucherNo { get; set; } public string Message { get; set; } }

	sealed class BrisaRaProductConfiguration { public List<BrisaRaProductAttribute> Attributes { get; set; } }

	sealed class BrisaRaProductAttribute {
		public string SystemName { get; set; } public Guid AttributeId { get; set; } public string Name { get; set; } public bool IsRequired { get; set; } public bool AllowMultipleSelection { get; set; }
		public List<BrisaRaAttributeOption> Options { get; set; } }

	sealed class BrisaRaAttributeOption { public Guid OptionId { get; set; } public string Name { get; set; } public bool IsDefault { get; set; } }
	/// <summary>
	/// OptionIds starts as an empty list so options can be added without a null check.
	/// </summary>
	sealed class BrisaRaAttributeSelection { public Guid AttributeId { get; set; } public List<Guid> OptionIds { get; set; } = new List<Guid>(); public string Value { get; set; } public string AttributeName { get; set; } public bool IsLinkedText { get; set; } public string LinkedText { get; set; } public Guid SelectedValueId { get; set; } public string SelectedValueName { get; set; } public decimal? PriceValue { get; set; } public string PriceType { get; set; } }
	/// <summary>
	/// Quantity defaults to 1 when the caller does not set it.
	/// </summary>
	sealed class BrisaRaDesignPriceRequest { public Guid CustomerId { get; set; } public Guid ProductId { get; set; } public decimal WidthMm { get; set; } public decimal HeightMm { get; set; } public decimal Quantity { get; set; } = 1; public List<BrisaRaAttributeSelection> Attributes { get; set; } }
	sealed class BrisaRaDesignPrice { public decimal UnitPrice { get; set; } }
	sealed class BrisaRaApiSettings {
		public string BaseUrl { get; set; } = "https://brisara.tr"; public string ApiKey { get; set; } = string.Empty; public string AuthMode { get; set; } = "X-Api-Key";
		public bool LoadCustomersOnStartup { get; set; } = true;
		/// <summary>
		/// Default folders sit under the user's Personal folder and are kept on load when the
		/// stored line is blank.
		/// </summary>
		public string LocalDesignRoot { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "BrisaRa Tasarımlar");
		public string DownloadRoot { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "BrisaRa İndirilenler");
		public string StorageProvider { get; set; } = "None"; public string StorageAccessToken { get; set; } = string.Empty; public string StorageFolder { get; set; } = "Corel Tasarımları"; public string StorageServiceUrl { get; set; } = string.Empty; public string StorageServiceApiKey { get; set; } = string.Empty;
		public string FontLibraryRoot { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "BrisaRa Fontlar");
		/// <summary>
		/// Counts as configured only when the provider is not "None" (any letter case) and either
		/// an access token exists or both a service URL and a service key exist; a null provider
		/// does not equal "None", so it passes that first test.
		/// </summary>
		public bool IsCloudStorageConfigured { get { return !string.Equals(StorageProvider, "None", StringComparison.OrdinalIgnoreCase) && (!string.IsNullOrWhiteSpace(StorageAccessToken) || (!string.IsNullOrWhiteSpace(StorageServiceUrl) && !string.IsNullOrWhiteSpace(StorageServiceApiKey))); } }
		/// <summary>
		/// Set only when the file exists but cannot be decrypted or read; a missing file is not a
		/// failure.
		/// </summary>
		public bool LoadFailed { get; private set; }
		public static BrisaRaApiSettings Load(string directory) {
			// With no settings file, every default is returned as is.
			var result = new BrisaRaApiSettings(); var path = Path.Combine(directory, "api-settings.dat"); if (!File.Exists(path)) return result;
			try {
				// Decryption uses the current Windows user's DPAPI scope, so a file written under
				// another account fails here and falls into the catch.
				byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
				// Fields are positional and match the order Save writes; a shorter file leaves
				// later fields at their defaults. Path, provider and folder lines keep the default
				// when blank, but blank key and token lines overwrite to empty. The startup flag
				// is false only for exactly "0".
				var lines = Encoding.UTF8.GetString(bytes).Split('\n'); if (lines.Length > 0) result.BaseUrl = lines[0].Trim(); if (lines.Length > 1) result.ApiKey = lines[1].Trim(); if (lines.Length > 2) result.AuthMode = lines[2].Trim(); if (lines.Length > 3) result.LoadCustomersOnStartup = lines[3].Trim() != "0"; if (lines.Length > 4 && !string.IsNullOrWhiteSpace(lines[4])) result.LocalDesignRoot = lines[4].Trim(); if (lines.Length > 5 && !string.IsNullOrWhiteSpace(lines[5])) result.DownloadRoot = lines[5].Trim(); if (lines.Length > 6 && !string.IsNullOrWhiteSpace(lines[6])) result.StorageProvider = lines[6].Trim(); if (lines.Length > 7) result.StorageAccessToken = lines[7].Trim(); if (lines.Length > 8 && !string.IsNullOrWhiteSpace(lines[8])) result.StorageFolder = lines[8].Trim(); if (lines.Length > 9) result.StorageServiceUrl = lines[9].Trim(); if (lines.Length > 10) result.StorageServiceApiKey = lines[10].Trim(); if (lines.Length > 11 && !string.IsNullOrWhiteSpace(lines[11])) result.FontLibraryRoot = lines[11].Trim();
				// A stored base URL equal to this one host is rewritten to the default base URL on
				// every load.
				if (string.Equals(result.BaseUrl, "https://app.brisara.tr", StringComparison.OrdinalIgnoreCase)) result.BaseUrl = "https://brisara.tr";
				// A stored "Bearer" mode is always replaced, so that mode never survives a load.
				if (string.Equals(result.AuthMode, "Bearer", StringComparison.OrdinalIgnoreCase)) result.AuthMode = "X-Api-Key";
			}
			catch (Exception ex) {
				// Any partly filled result is discarded in favour of fresh defaults, so a
				// half-read file cannot mix stored and default values.
				result = new BrisaRaApiSettings { LoadFailed = true };
				// A timestamped line is appended to the error log; any failure while logging is
				// swallowed so it cannot escape Load.
				try { File.AppendAllText(Path.Combine(directory, "save-errors.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  api-settings-load: " + ex.Message + Environment.NewLine); } catch { }
			}
			return result;
		}
		public void Save(string directory) {
			Directory.CreateDirectory(directory);
			// Writes the twelve fields in the exact order Load reads them; trailing slashes are
			// trimmed from the base URL, a null mode or provider is written as its default, and
			// other null strings become empty lines.
			var c = (BaseUrl ?? "").TrimEnd('/') + "\n" + ApiKey + "\n" + (AuthMode ?? "X-Api-Key") + "\n" + (LoadCustomersOnStartup ? "1" : "0") + "\n" + LocalDesignRoot + "\n" + DownloadRoot + "\n" + (StorageProvider ?? "None") + "\n" + StorageAccessToken + "\n" + StorageFolder + "\n" + StorageServiceUrl + "\n" + StorageServiceApiKey + "\n" + FontLibraryRoot;
			// Encrypts for the current user and overwrites the whole file; errors from creating
			// the folder or writing are not caught and reach the caller.
			File.WriteAllBytes(Path.Combine(directory, "api-settings.dat"), ProtectedData.Protect(Encoding.UTF8.GetBytes(c), null, DataProtectionScope.CurrentUser));
		}
	}

	sealed class PdfReport {
		public string Version = "?", Producer = "", Creator = ""; public int PageCount; public int Images; public int SoftMasks; public int TransparencyGroups; public int OpacityStates; public int OverprintStates; public int Shadings; public int Patterns; public int IccProfiles; public bool Encrypted, XrefRebuilt, HasObjectStreams, OptionalContent, Linearized, PageTreeBroken;
		public int OrphanPages, MissingReferences; public long XmpBloatBytes;
		public HashSet<string> BlendModes = new HashSet<string>(); public HashSet<string> SpotColors = new HashSet<string>();
		public List<PdfFontInfo> Fonts = new List<PdfFontInfo>(); public List<PdfIssue> Issues = new List<PdfIssue>();
		/// <summary>
		/// Repair is suggested for a rebuilt cross-reference table, a broken page tree, any missing
		/// reference or any XMP bloat.
		/// </summary>
		public bool NeedsRepair { get { return XrefRebuilt || PageTreeBroken || MissingReferences > 0 || XmpBloatBytes > 0; } }
		/// <summary>
		/// Curves are suggested for any Type3 font, or an embedded subset font that IsCffOrCid
		/// matches.
		/// </summary>
		public bool SuggestCurves { get { return Fonts.Any(f => f.Type3 || (f.Embedded && f.Subset && IsCffOrCid(f))); } }
		/// <summary>
		/// Flattening is suggested when any transparency feature was counted: soft masks, blend
		/// modes, opacity states or transparency groups.
		/// </summary>
		public bool SuggestFlatten { get { return SoftMasks > 0 || BlendModes.Count > 0 || OpacityStates > 0 || TransparencyGroups > 0; } }
		/// <summary>
		/// A new filtered list is built on each read, so changes to it do not touch Fonts.
		/// </summary>
		public List<PdfFontInfo> MissingFonts { get { return Fonts.Where(f => f.Missing).ToList(); } }
		/// <summary>
		/// Matches by exact, case-sensitive comparison of the font file kind or a Type0 subtype.
		/// </summary>
		static bool IsCffOrCid(PdfFontInfo f) { return f.FontFileKind == "Type1C" || f.FontFileKind == "CIDFontType0C" || f.FontFileKind == "OpenType" || f.Subtype == "Type0"; }
	}
	/// <summary>
	/// A font counts as missing only when it is not embedded, not Type3 and not one of the standard
	/// 14 fonts.
	/// </summary>
	sealed class PdfFontInfo { public string Name = ""; public string Subtype = ""; public bool Embedded, Subset, Type3, Standard14; public string FontFileKind = ""; public bool Missing { get { return !Embedded && !Type3 && !Standard14; } } }
	sealed class PdfIssue { public string Severity, Message, Fix; }
}
