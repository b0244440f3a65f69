using System;
using System.Threading;
using System.Threading.Tasks;

namespace VallaBex.Addin
{
    /// <summary>Yeni ürün penceresinin fiyat isteği: cari, adet ve fiyatlandırma birimi.</summary>
    internal sealed class DesignPricingRequest
    {
        public Guid CustomerId { get; set; }
        public int Quantity { get; set; }
        public ProductPricingUnit Unit { get; set; }
    }

    internal sealed class ProductPricingResult
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public decimal Total { get; set; }
        public string CurrencyCode { get; set; }
    }

    /// <summary>
    /// Özelleştirilebilir ürünün seçenek fiyatlarını, sunucunun verdiği maliyet kontrolüyle hesaplar.
    /// Fiyatlanamayan durumda hata fırlatmaz: IsSuccess = false ve kullanıcıya gösterilecek Message döner.
    /// </summary>
    internal sealed class ProductCostEngine
    {
        public Task<ProductPricingResult> EvaluateAsync(DesignPricingRequest request, ProductCostControl costControl, CancellationToken ct)
        {
            if (ct.IsCancellationRequested) return Fail("Fiyat hesaplama iptal edildi.");
            if (request == null || request.Quantity <= 0) return Fail("Fiyat için adet en az 1 olmalıdır.");
            if (costControl == null) return Fail("Bu ürün için sunucuda maliyet kontrolü tanımlı değil; fiyat hesaplanamadı.");
            if (costControl.UnitPrice <= 0m) return Fail("Sunucu bu ürünün seçenekleri için birim fiyat vermedi.");
            decimal quantity = Math.Max(request.Quantity, costControl.MinimumQuantity);
            return Task.FromResult(new ProductPricingResult
            {
                IsSuccess = true,
                Total = Math.Round(costControl.UnitPrice * quantity, 2, MidpointRounding.AwayFromZero),
                CurrencyCode = string.IsNullOrWhiteSpace(costControl.CurrencyCode) ? "TL" : costControl.CurrencyCode.Trim().ToUpperInvariant()
            });
        }

        private static Task<ProductPricingResult> Fail(string message)
        {
            return Task.FromResult(new ProductPricingResult { IsSuccess = false, Message = message });
        }
    }
}
