using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace VallaBex.Addin
{
    /// <summary>BrisaRa REST API istemcisi (uç noktalar README'de). Her istekte X-Api-Key başlığı; JSON JavaScriptSerializer ile.
    /// Ayarlar her değiştiğinde yeniden kurulur; HttpClient paylaşılır.</summary>
    internal sealed class BrisaRaApiClient
    {
        private const string ApiRoot = "/api/corel/";
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        private readonly BrisaRaApiSettings _settings;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        // forceRefresh ile atlanan okuma önbelleği (yöntem + bağımsız değişkenler); her yazma işlemi temizler.
        private readonly ConcurrentDictionary<string, object> _cache = new ConcurrentDictionary<string, object>();

        public BrisaRaApiClient(BrisaRaApiSettings settings) { _settings = settings ?? new BrisaRaApiSettings(); }

        public Guid CurrentCompanyId { get; private set; }
        public string CurrentCompanyName { get; private set; }

        /// <summary>Eklentiden açılan ürünlerin kod numaralandırma türü: kod, gönderilen önekten (codPrefix) yürür.</summary>
        public static string ApiCodType() { return "Prefix"; }

        public async Task TestAsync()
        {
            BrisaRaCompany company = await SendAsync<BrisaRaCompany>(HttpMethod.Get, "company", null, CancellationToken.None);
            if (company == null || company.CompanyId == Guid.Empty) throw new InvalidOperationException("Sunucu firma bilgisini döndürmedi; API adresini kontrol edin.");
            CurrentCompanyId = company.CompanyId;
            CurrentCompanyName = company.CompanyName;
        }

        /// <summary>Kullanım hakkı. Yalnız sunucu etkin ve süresi dolmamış bir üyelik bildirirse döner; aksi hâlde hata fırlatır.</summary>
        public async Task<BrisaRaLicenseStatus> GetLicenseStatusAsync()
        {
            BrisaRaLicenseStatus status = await SendAsync<BrisaRaLicenseStatus>(HttpMethod.Get, "license", null, CancellationToken.None);
            if (status == null) throw new InvalidOperationException("Sunucu kullanım hakkı bilgisini döndürmedi.");
            if (!status.IsActive)
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(status.Message) ? "Muhasebe üyeliği veya Corel eklentisi kullanım hakkı etkin değil." : status.Message);
            if (status.ValidUntil.ToUniversalTime() <= DateTime.UtcNow)
                throw new InvalidOperationException("Kullanım hakkının süresi " + status.ValidUntil.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) + " tarihinde doldu.");
            if (status.CompanyId != Guid.Empty) CurrentCompanyId = status.CompanyId;
            if (!string.IsNullOrWhiteSpace(status.CompanyName)) CurrentCompanyName = status.CompanyName;
            return status;
        }

        public async Task<List<BrisaRaCustomer>> GetCustomersAsync(string search)
        {
            return await SendAsync<List<BrisaRaCustomer>>(HttpMethod.Get, "customers" + Query("search", search ?? ""), null, CancellationToken.None)
                ?? new List<BrisaRaCustomer>();
        }

        public Task<BrisaRaPage<BrisaRaCustomerProduct>> GetCustomerProductsAsync(Guid customerId, int page, int pageSize, string search, bool forceRefresh)
        {
            return CachedPageAsync<BrisaRaCustomerProduct>("customers/" + customerId.ToString("D") + "/products"
                + Query("page", page.ToString(CultureInfo.InvariantCulture), "pageSize", pageSize.ToString(CultureInfo.InvariantCulture), "search", search ?? ""), forceRefresh);
        }

        public Task<BrisaRaPage<BrisaRaDocument>> GetCustomerDocumentsAsync(Guid customerId, string kind, DateTime from, DateTime to, int page, int pageSize, bool forceRefresh)
        {
            return CachedPageAsync<BrisaRaDocument>("customers/" + customerId.ToString("D") + "/documents"
                + Query("kind", kind, "from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    "page", page.ToString(CultureInfo.InvariantCulture), "pageSize", pageSize.ToString(CultureInfo.InvariantCulture)), forceRefresh);
        }

        public async Task<BrisaRaDocumentDetail> GetDocumentDetailAsync(string kind, Guid documentId)
        {
            BrisaRaDocumentDetail detail = await SendAsync<BrisaRaDocumentDetail>(HttpMethod.Get, "documents/" + Uri.EscapeDataString(kind ?? "") + "/" + documentId.ToString("D"), null, CancellationToken.None);
            if (detail == null) throw new InvalidOperationException("Belge sunucuda bulunamadı.");
            if (string.IsNullOrWhiteSpace(detail.Kind)) detail.Kind = kind;
            if (detail.Lines == null) detail.Lines = new List<BrisaRaDocumentLine>();
            return detail;
        }

        public async Task<List<BrisaRaOrderLine>> GetCustomerProductOrderLinesAsync(Guid customerId, Guid productId, bool forceRefresh)
        {
            string path = "customers/" + customerId.ToString("D") + "/products/" + productId.ToString("D") + "/order-lines";
            if (!forceRefresh && _cache.TryGetValue(path, out object cached)) return (List<BrisaRaOrderLine>)cached;
            List<BrisaRaOrderLine> lines = await SendAsync<List<BrisaRaOrderLine>>(HttpMethod.Get, path, null, CancellationToken.None) ?? new List<BrisaRaOrderLine>();
            _cache[path] = lines;
            return lines;
        }

        public async Task<List<BrisaRaProductSummary>> GetProductsAsync(Guid customerId, string search)
        {
            return await SendAsync<List<BrisaRaProductSummary>>(HttpMethod.Get, "products" + Query("customerId", customerId.ToString("D"), "search", search ?? ""), null, CancellationToken.None)
                ?? new List<BrisaRaProductSummary>();
        }

        /// <summary>Ürün resmi; resim yoksa boş dizi.</summary>
        public async Task<byte[]> GetProductImageAsync(Guid productId)
        {
            BrisaRaImagePayload image = await SendAsync<BrisaRaImagePayload>(HttpMethod.Get, "products/" + productId.ToString("D") + "/image", null, CancellationToken.None);
            if (image == null || string.IsNullOrWhiteSpace(image.Data)) return new byte[0];
            try { return Convert.FromBase64String(image.Data); }
            catch (FormatException) { throw new InvalidOperationException("Sunucudan gelen ürün resmi okunamadı."); }
        }

        /// <summary>Resmi medya alanına yükler ve CDN adresini döndürür.</summary>
        public async Task<string> UploadProductImageAsync(string imagePath)
        {
            BrisaRaMediaUpload upload;
            using (MultipartFormDataContent form = FileForm(imagePath))
                upload = await SendAsync<BrisaRaMediaUpload>(HttpMethod.Post, "media", form, CancellationToken.None);
            if (upload == null || string.IsNullOrWhiteSpace(upload.CdnUrl)) throw new InvalidOperationException("Resim yüklendi ancak sunucu resim adresini döndürmedi.");
            return upload.CdnUrl;
        }

        /// <summary>Yeni ürüne ön izleme resmini ve tasarım (CAD) dosyasının adını bağlar.</summary>
        public async Task UploadProductImageAsync(Guid productId, string imagePath, string cdrFileName, CancellationToken ct)
        {
            using (MultipartFormDataContent form = FileForm(imagePath))
            {
                form.Add(new StringContent(cdrFileName ?? string.Empty, Encoding.UTF8), "cdrFileName");
                await SendAsync<object>(HttpMethod.Post, "products/" + productId.ToString("D") + "/image", form, ct);
            }
        }

        public async Task<List<BrisaRaDesignFile>> GetProductDesignFilesAsync(Guid customerId, Guid productId)
        {
            return await SendAsync<List<BrisaRaDesignFile>>(HttpMethod.Get, "customers/" + customerId.ToString("D") + "/products/" + productId.ToString("D") + "/design-files", null, CancellationToken.None)
                ?? new List<BrisaRaDesignFile>();
        }

        public async Task DownloadProductDesignFileAsync(Guid fileId, string targetPath)
        {
            string partial = targetPath + ".part";
            try
            {
                using (HttpResponseMessage response = await SendRawAsync(HttpMethod.Get, "design-files/" + fileId.ToString("D") + "/content", null, CancellationToken.None))
                using (Stream source = await response.Content.ReadAsStreamAsync())
                using (FileStream target = File.Create(partial))
                    await source.CopyToAsync(target);
            }
            catch
            {
                try { File.Delete(partial); } catch { }
                throw;
            }
            if (File.Exists(targetPath)) File.Delete(targetPath);
            File.Move(partial, targetPath);
        }

        public Task<BrisaRaProductConfiguration> GetProductConfigurationAsync(Guid productId)
        {
            return SendAsync<BrisaRaProductConfiguration>(HttpMethod.Get, "products/" + productId.ToString("D") + "/configuration", null, CancellationToken.None);
        }

        public async Task<BrisaRaProductConfigurationData> GetCustomizableProductConfigurationAsync(Guid templateProductId)
        {
            return await SendAsync<BrisaRaProductConfigurationData>(HttpMethod.Get, "products/" + templateProductId.ToString("D") + "/customizable-configuration", null, CancellationToken.None)
                ?? new BrisaRaProductConfigurationData();
        }

        public async Task<BrisaRaDesignPrice> GetDesignPriceAsync(BrisaRaDesignPriceRequest request)
        {
            return await SendAsync<BrisaRaDesignPrice>(HttpMethod.Post, "design-price", Json(request), CancellationToken.None)
                ?? throw new InvalidOperationException("Sunucu tasarım fiyatını döndürmedi.");
        }

        public async Task<BrisaRaNewProductSchema> GetNewProductSchemaAsync()
        {
            return await SendAsync<BrisaRaNewProductSchema>(HttpMethod.Get, "product-schema/new", null, CancellationToken.None) ?? new BrisaRaNewProductSchema();
        }

        public async Task<BrisaRaNewProductSchema> GetEditProductSchemaAsync()
        {
            return await SendAsync<BrisaRaNewProductSchema>(HttpMethod.Get, "product-schema/edit", null, CancellationToken.None) ?? new BrisaRaNewProductSchema();
        }

        public async Task<List<BrisaRaCurrencyRate>> GetCurrencySnapshotAsync()
        {
            return await SendAsync<List<BrisaRaCurrencyRate>>(HttpMethod.Get, "currencies", null, CancellationToken.None) ?? new List<BrisaRaCurrencyRate>();
        }

        public Task<ProductCreationResult> CreateCustomProductAsync(BrisaRaCreateProductRequest request, CancellationToken ct)
        {
            return CreatedProductAsync("products/custom", request, ct);
        }

        public Task<ProductCreationResult> CreateCustomizableProductAsync(object productPayload, CancellationToken ct)
        {
            return CreatedProductAsync("products/customizable", productPayload, ct);
        }

        public async Task CreateAutomaticProductionOrderAsync(Guid productId, double widthMm, double heightMm, BrisaRaProductionPlan plan)
        {
            await SendAsync<object>(HttpMethod.Post, "products/" + productId.ToString("D") + "/production-orders", Json(new
            {
                widthMm, heightMm,
                recipeId = plan?.RecipeId, recipeVariantId = plan?.RecipeVariantId
            }), CancellationToken.None);
        }

        public Task<BrisaRaCreateResult> CreateProductAsync(BrisaRaProductCreateRequest request)
        {
            return CreateResultAsync(HttpMethod.Post, "products", request);
        }

        public Task<BrisaRaCreateResult> UpdateProductAsync(Guid productId, BrisaRaProductUpdateRequest request)
        {
            return CreateResultAsync(HttpMethod.Put, "products/" + productId.ToString("D"), request);
        }

        public Task<BrisaRaCreateResult> CopyProductAsync(Guid productId, Guid customerId, string newName, string imageUrl)
        {
            return CreateResultAsync(HttpMethod.Post, "products/" + productId.ToString("D") + "/copy", new { customerId, name = newName, imageUrl });
        }

        public async Task DeleteProductAsync(Guid productId)
        {
            await SendAsync<object>(HttpMethod.Delete, "products/" + productId.ToString("D"), null, CancellationToken.None);
        }

        public Task<BrisaRaCreateResult> CreateSalesDocumentAsync(string kind, BrisaRaSalesDocumentRequest request)
        {
            return CreateResultAsync(HttpMethod.Post, "documents/" + Uri.EscapeDataString(kind ?? ""), request);
        }

        // ---------- yardımcılar ----------

        private async Task<BrisaRaPage<T>> CachedPageAsync<T>(string path, bool forceRefresh)
        {
            if (!forceRefresh && _cache.TryGetValue(path, out object cached)) return (BrisaRaPage<T>)cached;
            BrisaRaPage<T> page = await SendAsync<BrisaRaPage<T>>(HttpMethod.Get, path, null, CancellationToken.None) ?? new BrisaRaPage<T>();
            if (page.Items == null) page.Items = new List<T>();
            if (page.Page < 1) page.Page = 1;
            if (page.TotalPages < 1) page.TotalPages = 1;
            _cache[path] = page;
            return page;
        }

        private async Task<ProductCreationResult> CreatedProductAsync(string path, object body, CancellationToken ct)
        {
            ProductCreationResult created = await SendAsync<ProductCreationResult>(HttpMethod.Post, path, Json(body), ct);
            if (created == null || created.ProductId == Guid.Empty) throw new InvalidOperationException("Ürün kaydedildi ancak sunucu ürün kimliğini döndürmedi.");
            return created;
        }

        private async Task<BrisaRaCreateResult> CreateResultAsync(HttpMethod method, string path, object body)
        {
            return await SendAsync<BrisaRaCreateResult>(method, path, Json(body), CancellationToken.None) ?? new BrisaRaCreateResult();
        }

        private StringContent Json(object body) { return new StringContent(_json.Serialize(body), Encoding.UTF8, "application/json"); }

        private static MultipartFormDataContent FileForm(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("Yüklenecek resim dosyası bulunamadı.", path);
            var file = new ByteArrayContent(File.ReadAllBytes(path));
            file.Headers.ContentType = new MediaTypeHeaderValue(MimeMapping(path));
            var form = new MultipartFormDataContent();
            form.Add(file, "file", Path.GetFileName(path));
            return form;
        }

        private static string MimeMapping(string path)
        {
            switch ((Path.GetExtension(path) ?? "").ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".webp": return "image/webp";
                default: return "application/octet-stream";
            }
        }

        private static string Query(params string[] pairs)
        {
            var text = new StringBuilder();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                text.Append(text.Length == 0 ? "?" : "&").Append(pairs[i]).Append('=').Append(Uri.EscapeDataString(pairs[i + 1] ?? ""));
            return text.ToString();
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string path, HttpContent content, CancellationToken ct) where T : class
        {
            using (HttpResponseMessage response = await SendRawAsync(method, path, content, ct))
            {
                if (method != HttpMethod.Get && path != "design-price") _cache.Clear();
                string body = await response.Content.ReadAsStringAsync();
                if (typeof(T) == typeof(object) || string.IsNullOrWhiteSpace(body)) return null;
                try { return _json.Deserialize<T>(body); }
                catch (Exception)
                { throw new InvalidOperationException("BrisaRa sunucusunun yanıtı okunamadı (" + path.Split('?')[0] + ")."); }
            }
        }

        private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, HttpContent content, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(_settings.ApiKey)) throw new InvalidOperationException("API anahtarı girilmedi. Ayarlar sekmesinden API anahtarını kaydedin.");
            string baseUrl = (_settings.BaseUrl ?? "").Trim().TrimEnd('/');
            if (!Uri.TryCreate(baseUrl + ApiRoot + path, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new InvalidOperationException("API adresi geçersiz: \"" + baseUrl + "\". Ör. https://brisara.tr");
            var request = new HttpRequestMessage(method, uri) { Content = content };
            request.Headers.Add("X-Api-Key", _settings.ApiKey.Trim());
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            HttpResponseMessage response;
            try { response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct); }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            { throw new InvalidOperationException("BrisaRa sunucusu zamanında yanıt vermedi (" + uri.Host + "). İnternet bağlantınızı kontrol edip yeniden deneyin."); }
            catch (HttpRequestException ex)
            { throw new InvalidOperationException("BrisaRa sunucusuna bağlanılamadı (" + uri.Host + "): " + (ex.InnerException ?? ex).Message); }
            finally { request.Dispose(); }
            if (response.IsSuccessStatusCode) return response;
            using (response)
            {
                string body = string.Empty;
                try { body = await response.Content.ReadAsStringAsync(); } catch { }
                throw new InvalidOperationException(ErrorMessage(response.StatusCode, body));
            }
        }

        private string ErrorMessage(HttpStatusCode status, string body)
        {
            string text;
            switch ((int)status)
            {
                case 400: case 422: text = "BrisaRa isteği kabul etmedi"; break;
                case 401: text = "API anahtarı geçersiz veya iptal edilmiş"; break;
                case 402: text = "Muhasebe üyeliğinin veya Corel eklentisi kullanım hakkının ödemesi bekleniyor"; break;
                case 403: text = "Bu işlem için yetkiniz yok"; break;
                case 404: text = "İstenen kayıt BrisaRa'de bulunamadı"; break;
                case 409: text = "Kayıt BrisaRa'de değişmiş ya da zaten var"; break;
                case 429: text = "Çok fazla istek gönderildi; biraz bekleyip yeniden deneyin"; break;
                default: text = (int)status >= 500 ? "BrisaRa sunucusunda bir hata oluştu; biraz sonra yeniden deneyin" : "BrisaRa isteği reddetti"; break;
            }
            text += " (HTTP " + (int)status + ")";
            string detail = ServerMessage(body);
            return string.IsNullOrWhiteSpace(detail) ? text + "." : text + ": " + detail;
        }

        /// <summary>Hata gövdesindeki "message"/"error"/"detail"/"title" metni; JSON değilse kısa düz metin.</summary>
        private string ServerMessage(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                if (_json.DeserializeObject(body) is Dictionary<string, object> values)
                    foreach (string key in new[] { "message", "error", "detail", "title" })
                        foreach (KeyValuePair<string, object> pair in values)
                            if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase) && pair.Value is string message && !string.IsNullOrWhiteSpace(message))
                                return message.Trim();
                return null;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { }
            string plain = body.Trim();
            return plain.StartsWith("<") ? null : plain.Length > 300 ? plain.Substring(0, 300) + "…" : plain;
        }
    }
}
