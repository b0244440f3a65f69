/*
 * Plain data classes that mirror BrisaRa request and response bodies, filled by case-insensitive
 * JSON mapping from the server's camelCase fields. Most are bare property bags. The few with logic
 * give customers value equality, give two client-side product fields change notifications, and
 * give order lines, design files, variants and customers display strings. Nothing here calls the
 * server: instances come from deserialization or from callers building requests.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
namespace VallaBex.Addin {
	// BrisaRa API yanıt/istek sınıfları (BrisaRaModels.cs'deki BrisaRa sınıflarının eksikleri). Sunucunun camelCase JSON'u
	// JavaScriptSerializer ile büyük/küçük harf duyarsız eşlenir.
	sealed class BrisaRaCustomer {
		/// <summary>
		/// Customers are identified only by CustomerId, and Name, Code and Email play no part in
		/// equality.
		/// </summary>
		public Guid CustomerId { get; set; } public string Name { get; set; } public string Code { get; set; } public string Email { get; set; }
		// İki ayrı çağrıdan gelen listelerin öğeleri (CustomerSelector / FileCustomerSelector) aynı cari sayılsın.
		public override bool Equals(object obj) { return obj is BrisaRaCustomer other && other.CustomerId == CustomerId; }
		/// <summary>
		/// Hashes the same Guid that Equals compares, so equal customers land in the same bucket of
		/// a HashSet or Dictionary.
		/// </summary>
		public override int GetHashCode() { return CustomerId.GetHashCode(); }
		/// <summary>
		/// Display text for list controls; a null Name shows as an empty string instead of failing.
		/// </summary>
		public override string ToString() { return Name ?? ""; } }

	/// <summary>
	/// Only LocalImagePath and HasLocalDesignFile raise PropertyChanged, so a bound view updates
	/// when those two change. The server-supplied properties are plain auto-properties with no
	/// notification.
	/// </summary>
	sealed class BrisaRaCustomerProduct : INotifyPropertyChanged {
		string _localImagePath; bool _hasLocalDesignFile;
		public Guid ProductId { get; set; } public string ProductCode { get; set; } public string ProductName { get; set; } public string ImageUrl { get; set; } public string Narration { get; set; }
		public decimal SalesRate { get; set; } public string ReferenceCurrencyCode { get; set; } public decimal? BaseSalesPriceInRefCurrency { get; set; } public bool CanDelete { get; set; } public bool IsCustomizable { get; set; }
		// İstemci tarafı: liste gösterildikten sonra doldurulur.
		public string LocalImagePath { get { return _localImagePath; } set { _localImagePath = value; Changed(nameof(LocalImagePath)); } }
		/// <summary>
		/// Like LocalImagePath, this setter notifies even when the new value equals the old one.
		/// </summary>
		public bool HasLocalDesignFile { get { return _hasLocalDesignFile; } set { _hasLocalDesignFile = value; Changed(nameof(HasLocalDesignFile)); } }
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// The null-conditional call skips raising when nothing is subscribed.
		/// </summary>
		void Changed(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); } }

	/// <summary>
	/// One page of a paged list. Items starts as an empty list rather than null, and Page,
	/// TotalPages and TotalCount are kept exactly as sent.
	/// </summary>
	sealed class BrisaRaPage<T> { public List<T> Items { get; set; } = new List<T>(); public int Page { get; set; } public int TotalPages { get; set; } public int TotalCount { get; set; } }

	sealed class BrisaRaDocument { public string Kind { get; set; } public Guid DocumentId { get; set; } public string VoucherNo { get; set; } public DateTime Date { get; set; } public string Status { get; set; } public decimal Total { get; set; } }

	/// <summary>
	/// Lines starts empty, so a detail with no lines can be iterated without a null check.
	/// </summary>
	sealed class BrisaRaDocumentDetail { public string Kind { get; set; } public Guid DocumentId { get; set; } public string VoucherNo { get; set; } public DateTime Date { get; set; } public string Status { get; set; } public Guid LedgerId { get; set; } public string LedgerName { get; set; } public List<BrisaRaDocumentLine> Lines { get; set; } = new List<BrisaRaDocumentLine>(); }

	sealed class BrisaRaDocumentLine {
		public string LineId { get; set; } public Guid ProductId { get; set; } public string ProductCode { get; set; } public string ProductName { get; set; } public string LineDescription { get; set; } public decimal Qty { get; set; } public decimal DiscountPercent { get; set; } public bool IsCustomizable { get; set; }
		public bool HasLocalDesign { get; set; } }

	sealed class BrisaRaOrderLine {
		/// <summary>
		/// Unlike the Guid in BrisaRaDocument, DocumentId is nullable here, so a line may come
		/// without a document id.
		/// </summary>
		public string Kind { get; set; } public Guid? DocumentId { get; set; } public string VoucherNo { get; set; } public DateTime Date { get; set; } public string Status { get; set; } public string LineId { get; set; } public int LineNo { get; set; } public decimal Qty { get; set; } public string LineDescription { get; set; }
		public bool HasLocalDesignFile { get; set; }
		// DesignDocumentLink.LineKey ile aynı biçim.
		public string LineKey { get { return Kind + ":" + LineId; } }
		// Dosya adına giren kısa açıklama: açıklamanın ilk satırı.
		public string ShortDescription { get { string first = (LineDescription ?? "").Trim().Split('\n')[0].Trim(); return first.Length > 40 ? first.Substring(0, 40).Trim() : first; } }
		/// <summary>
		/// Builds "voucher/line · date · qty adet · description". A blank VoucherNo becomes
		/// "Fatura" when Kind is "invoice" and "Sipariş" for any other kind. Qty uses "0.##", so
		/// 2.50 prints as 2.5 and 10 as 10, with the current culture's decimal separator. The
		/// description comes from ShortDescription: the text before the first newline, cut to 40
		/// characters. When that is empty, it is left out together with its separator.
		/// </summary>
		public string ShortText { get { return (string.IsNullOrWhiteSpace(VoucherNo) ? (Kind == "invoice" ? "Fatura" : "Sipariş") : VoucherNo) + "/" + LineNo + " · " + Date.ToString("dd.MM.yyyy") + " · " + Qty.ToString("0.##") + " adet" + (ShortDescription.Length == 0 ? "" : " · " + ShortDescription); } }
		/// <summary>
		/// Lets a list or combo box show ShortText directly.
		/// </summary>
		public override string ToString() { return ShortText; } }

	/// <summary>
	/// Version is zero-padded to three digits, so version 3 of "logo.pdf" shows as "003-logo.pdf".
	/// </summary>
	sealed class BrisaRaDesignFile { public Guid FileId { get; set; } public string OriginalFileName { get; set; } public int Version { get; set; } public override string ToString() { return Version.ToString("000") + "-" + OriginalFileName; } }

	sealed class BrisaRaLicenseStatus { public bool IsActive { get; set; } public string Message { get; set; } public Guid CompanyId { get; set; } public string CompanyName { get; set; } public string MembershipType { get; set; } public DateTime ValidUntil { get; set; } }

	sealed class BrisaRaCompany { public Guid CompanyId { get; set; } public string CompanyName { get; set; } }

	sealed class BrisaRaRecipeVariant { public Guid Id { get; set; } public string Name { get; set; } public override string ToString() { return Name ?? ""; } }

	sealed class BrisaRaCustomizableAttribute {
		public const string PricePercentage = "Percentage";
		public Guid Id { get; set; } public string Name { get; set; } public int SortOrder { get; set; } public bool IsRequired { get; set; } public decimal Price { get; set; } public string PriceType { get; set; }
		public List<BrisaRaLookupItem> Values { get; set; } public BrisaRaLookupItem DefaultSelected { get; set; } public List<LinkedTextValue> LinkedTexts { get; set; }
		/// <summary>
		/// Each linked text arrives as an object with a single Text field rather than as a bare
		/// string.
		/// </summary>
		internal sealed class LinkedTextValue { public string Text { get; set; } } }

	sealed class BrisaRaCustomizableText { public Guid Id { get; set; } public string Name { get; set; } public int SortOrder { get; set; } }

	/// <summary>
	/// Attributes and Texts have no initializer, so they stay null when the server omits them.
	/// </summary>
	sealed class BrisaRaProductConfigurationData { public List<BrisaRaCustomizableAttribute> Attributes { get; set; } public List<BrisaRaCustomizableText> Texts { get; set; } public ProductPricingUnit PricingUnit { get; set; } public ProductCostControl CostControl { get; set; } }
	// Yalnız ProductCostEngine'e aktarılır (ürün maliyeti).
	sealed class ProductPricingUnit { }
	/// <summary>
	/// Currency code, unit price and minimum quantity are all taken as sent, with no checks.
	/// </summary>
	sealed class ProductCostControl { public string CurrencyCode { get; set; } public decimal UnitPrice { get; set; } public decimal MinimumQuantity { get; set; } }

	/// <summary>
	/// Width and height are millimetres held as doubles. RecipeId and RecipeVariantId are nullable,
	/// so a plan may name neither.
	/// </summary>
	sealed class BrisaRaProductionPlan { public Guid? RecipeId { get; set; } public Guid? RecipeVariantId { get; set; } public double WidthMm { get; set; } public double HeightMm { get; set; } }

	/// <summary>
	/// ProductData is typed as object, so whatever object the caller assigns is serialized with its
	/// own shape.
	/// </summary>
	sealed class BrisaRaCreateProductRequest { public object ProductData { get; set; } public string CustomerCode { get; set; } public int FromArea { get; set; } public string Description { get; set; } public string CadFileType { get; set; } public string CadFileName { get; set; } }
	sealed class ProductCreationResult { public Guid ProductId { get; set; } }
	/// <summary>
	/// PriceValue is nullable, so a selection may carry no price; PriceType is free text stored
	/// alongside it.
	/// </summary>
	sealed class ProductAttributeSelection { public Guid AttributeId { get; set; } public string AttributeName { get; set; } public Guid SelectedValueId { get; set; } public string SelectedValueName { get; set; } public decimal? PriceValue { get; set; } public string PriceType { get; set; } public string LinkedText { get; set; } }
}
