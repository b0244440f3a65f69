/*
 * Tests BrisaRaApiClient against a LocalHttpServer built from a handler that maps each request to
 * an HTTP status and a body, and that records what it received as Requests with Method, Path,
 * Query, Headers and Body. Each test checks two things: the exact URL, headers and JSON the client
 * sends, and how the client turns the JSON reply into typed results. Other tests cover
 * product-page caching, Turkish error messages for failed statuses, and the licence check that
 * sets the current company. Every test but one builds its client through the shared helper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Xunit;

namespace VallaBex.Addin.Tests
{
    public class BrisaRaApiClientTests
    {
        /// <summary>
        /// Trailing slashes are trimmed from the server URL before it becomes BaseUrl; the key
        /// "anahtar-1" is checked later as the X-Api-Key header.
        /// </summary>
        private static BrisaRaApiClient Client(LocalHttpServer server)
        {
            return new BrisaRaApiClient(new BrisaRaApiSettings { BaseUrl = server.Url.TrimEnd('/'), ApiKey = "anahtar-1" });
        }

        [Fact]
        public async Task CustomerSearch_SendsKeyAndSearchAndParsesCustomers()
        {
            // The handler ignores the request and always returns one customer, whose customerId
            // string must be parsed into a Guid.
            using (var server = new LocalHttpServer(_ => (200, "[{\"customerId\":\"8a0c2c1e-0000-4000-8000-000000000001\",\"name\":\"Çınar Reklam\",\"code\":\"C-01\",\"email\":\"info@cinar.test\"}]")))
            {
                var customers = await Client(server).GetCustomersAsync("çınar");

                Assert.Equal("Çınar Reklam", Assert.Single(customers).Name);
                Assert.Equal(new Guid("8a0c2c1e-0000-4000-8000-000000000001"), customers[0].CustomerId);
                Assert.NotEmpty(server.Requests);
                var request = server.Requests[0];
                Assert.Equal("anahtar-1", request.Headers["X-Api-Key"]);
                // Path and query are compared as one string, so search must be the only parameter,
                // with its letters UTF-8 percent-encoded: "ç" becomes %C3%A7 and dotless "ı"
                // becomes %C4%B1.
                Assert.Equal("/api/corel/customers?search=%C3%A7%C4%B1nar", request.Path + request.Query);
            }
        }

        [Fact]
        public async Task CustomerProducts_PassPagingAndAreCachedUntilForceRefresh()
        {
            using (var server = new LocalHttpServer(_ => (200, "{\"items\":[{\"productId\":\"8a0c2c1e-0000-4000-8000-000000000002\",\"productCode\":\"ETK-7\",\"productName\":\"Etiket\",\"salesRate\":12.5}],\"page\":2,\"totalPages\":3,\"totalCount\":51}")))
            {
                var client = Client(server);
                var customer = new Guid("8a0c2c1e-0000-4000-8000-000000000001");

                // First call with the last argument false sends a request; the identical second
                // call must be answered without one, so Requests stays at 1.
                var page = await client.GetCustomerProductsAsync(customer, 2, 25, "etiket", false);
                await client.GetCustomerProductsAsync(customer, 2, 25, "etiket", false);
                Assert.Single(server.Requests);
                // The last argument true forces a new request even though the same page is cached,
                // raising the count to 2.
                await client.GetCustomerProductsAsync(customer, 2, 25, "etiket", true);

                Assert.Equal(2, server.Requests.Count);
                // Paging and search travel as query parameters in the order page, pageSize,
                // search; concatenating the Guid gives its hyphenated default form.
                Assert.Equal("/api/corel/customers/" + customer + "/products?page=2&pageSize=25&search=etiket", server.Requests[0].Path + server.Requests[0].Query);
                Assert.Equal((2, 3, 51), (page.Page, page.TotalPages, page.TotalCount));
                // The JSON number 12.5 must arrive as the decimal 12.5m.
                Assert.Equal(12.5m, Assert.Single(page.Items).SalesRate);
            }
        }

        [Fact]
        public async Task UpdateProduct_PutsTheRequestAndReturnsTheServerResult()
        {
            using (var server = new LocalHttpServer(_ => (200, "{\"productId\":\"8a0c2c1e-0000-4000-8000-000000000002\",\"productCode\":\"ETK-8\",\"message\":\"Güncellendi\"}")))
            {
                var id = new Guid("8a0c2c1e-0000-4000-8000-000000000002");

                var result = await Client(server).UpdateProductAsync(id, new BrisaRaProductUpdateRequest { ProductName = "Yeni Etiket", SalesRate = 14.25m });

                Assert.Equal(("ETK-8", id), (result.ProductCode, result.ProductId));
                Assert.NotEmpty(server.Requests);
                var request = server.Requests[0];
                // The update is a PUT on the product's own path with no query string.
                Assert.Equal(("PUT", "/api/corel/products/" + id), (request.Method, request.Path + request.Query));
                // Request bodies are checked with the C# property names as written (PascalCase),
                // while the replies in this file use camelCase names.
                Assert.Contains("\"ProductName\":\"Yeni Etiket\"", request.Body);
                Assert.Contains("\"SalesRate\":14.25", request.Body);
            }
        }

        [Fact]
        public async Task Documents_ListsAKindBetweenDatesAndOpensADetail()
        {
            // One handler serves both calls: a path starting with /api/corel/documents/ gets the
            // detail JSON, and any other path gets the paged list.
            using (var server = new LocalHttpServer(r => (200, r.Path.StartsWith("/api/corel/documents/")
                ? "{\"documentId\":\"8a0c2c1e-0000-4000-8000-000000000003\",\"voucherNo\":\"SIP-0042\",\"ledgerName\":\"Çınar Reklam\",\"lines\":[{\"productCode\":\"ETK-7\",\"qty\":500,\"lineDescription\":\"Ön yüz\"}]}"
                : "{\"items\":[{\"kind\":\"order\",\"documentId\":\"8a0c2c1e-0000-4000-8000-000000000003\",\"voucherNo\":\"SIP-0042\",\"date\":\"2024-05-02T00:00:00\",\"total\":1250.5}],\"page\":2,\"totalPages\":2,\"totalCount\":26}")))
            {
                var client = Client(server);
                var customer = new Guid("8a0c2c1e-0000-4000-8000-000000000001");

                // The from date carries a time of 18:30, yet the expected query shows
                // from=2024-05-01, so only the date part is sent, as yyyy-MM-dd.
                var page = await client.GetCustomerDocumentsAsync(customer, "order", new DateTime(2024, 5, 1, 18, 30, 0), new DateTime(2024, 5, 31), 2, 25, false);
                var document = Assert.Single(page.Items);
                // The detail request is built from the list item's Kind and DocumentId, giving the
                // path documents/order/{id}.
                var detail = await client.GetDocumentDetailAsync(document.Kind, document.DocumentId);

                Assert.Equal("/api/corel/customers/" + customer + "/documents?kind=order&from=2024-05-01&to=2024-05-31&page=2&pageSize=25", server.Requests[0].Path + server.Requests[0].Query);
                Assert.Equal((2, 2, 26), (page.Page, page.TotalPages, page.TotalCount));
                Assert.Equal(("SIP-0042", new DateTime(2024, 5, 2), 1250.5m), (document.VoucherNo, document.Date, document.Total));
                Assert.Equal("/api/corel/documents/order/8a0c2c1e-0000-4000-8000-000000000003", server.Requests[1].Path);
                // The detail JSON has no kind field, yet Kind is "order", so the client fills it
                // from the kind passed to GetDocumentDetailAsync.
                Assert.Equal(("order", "Çınar Reklam"), (detail.Kind, detail.LedgerName));
                // The JSON integer qty 500 is read into the decimal 500m.
                Assert.Equal(("ETK-7", 500m, "Ön yüz"), (detail.Lines[0].ProductCode, detail.Lines[0].Qty, detail.Lines[0].LineDescription));
            }
        }

        [Fact]
        public async Task SalesDocument_PostsTheDialogsDraftAndReadsTheVoucher()
        {
            using (var server = new LocalHttpServer(_ => (200, "{\"documentId\":\"8a0c2c1e-0000-4000-8000-000000000004\",\"voucherNo\":\"TKL-0007\",\"message\":\"Teklif taslağı oluşturuldu.\"}")))
            {
                var product = new Guid("8a0c2c1e-0000-4000-8000-000000000002");

                // The kind "quotation" becomes the last segment of the POST path.
                var result = await Client(server).CreateSalesDocumentAsync("quotation", new BrisaRaSalesDocumentRequest
                {
                    CustomerId = new Guid("8a0c2c1e-0000-4000-8000-000000000001"), Date = "2024-05-02", ValidityDate = "2024-05-16",
                    Narration = "Acil", BillDiscountPercent = 5m, IdempotencyKey = "k-1",
                    Lines = new List<BrisaRaSalesDocumentLineRequest> { new BrisaRaSalesDocumentLineRequest { ProductId = product, Quantity = 500, UnitPrice = 0.35m, DiscountPercent = 10m, LineDescription = "Ön yüz" } }
                });

                var request = Assert.Single(server.Requests);
                Assert.Equal("POST /api/corel/documents/quotation", request.Method + " " + request.Path);
                // This substring pins the serialised order of the header fields, and shows that
                // decimals 5m and 10m are written as 5 and 10.
                Assert.Contains("\"CustomerId\":\"8a0c2c1e-0000-4000-8000-000000000001\",\"Date\":\"2024-05-02\",\"ValidityDate\":\"2024-05-16\",\"Narration\":\"Acil\",\"BillDiscountPercent\":5,\"IdempotencyKey\":\"k-1\"", request.Body);
                // TaxId is never set, yet it appears as an explicit null, so null properties are
                // written rather than left out.
                Assert.Contains("\"Lines\":[{\"ProductId\":\"" + product + "\",\"Quantity\":500,\"UnitPrice\":0.35,\"DiscountPercent\":10,\"TaxId\":null,\"LineDescription\":\"Ön yüz\"}]", request.Body);
                Assert.Equal(("TKL-0007", new Guid("8a0c2c1e-0000-4000-8000-000000000004")), (result.VoucherNo, result.DocumentId));
            }
        }

        [Fact]
        public async Task ErrorStatus_BecomesReadableTurkishMessage()
        {
            using (var server = new LocalHttpServer(_ => (401, "{\"message\":\"Anahtar iptal edildi.\"}")))
            {
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Client(server).GetCustomersAsync(""));

                // For 401 the client puts a fixed Turkish text naming the status in front of the
                // server's message field, separated by ": ".
                Assert.Equal("API anahtarı geçersiz veya iptal edilmiş (HTTP 401): Anahtar iptal edildi.", error.Message);
            }
        }

        /// <summary>
        /// The three cases: a 403 whose message is passed through; a 200 with isActive false whose
        /// message is used; and an active 200 whose validUntil of 2020-01-31 is past, where only
        /// the word "süresi" is required.
        /// </summary>
        [Theory]
        [InlineData(403, "{\"message\":\"Corel eklentisi kullanım hakkı yok.\"}", "Corel eklentisi kullanım hakkı yok.")]
        [InlineData(200, "{\"isActive\":false,\"message\":\"Üyelik askıya alındı.\"}", "Üyelik askıya alındı.")]
        [InlineData(200, "{\"isActive\":true,\"companyName\":\"Çınar\",\"membershipType\":\"Pro\",\"validUntil\":\"2020-01-31T00:00:00Z\"}", "süresi")]
        public async Task Licence_RefusedOrExpired_Throws(int status, string answer, string expected)
        {
            using (var server = new LocalHttpServer(_ => (status, answer)))
            {
                var client = Client(server);

                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetLicenseStatusAsync());

                Assert.Contains(expected, error.Message);
                // A refused or expired licence must leave CurrentCompanyId at Guid.Empty.
                Assert.Equal(Guid.Empty, client.CurrentCompanyId);
            }
        }

        [Fact]
        public async Task Licence_ServerUnreachable_Throws()
        {
            string baseUrl;
            // The server is disposed as soon as its URL has been read, so the client is aimed at
            // an address whose server is gone.
            using (var server = new LocalHttpServer(_ => (200, "{}"))) baseUrl = server.Url.TrimEnd('/');
            var client = new BrisaRaApiClient(new BrisaRaApiSettings { BaseUrl = baseUrl, ApiKey = "anahtar-1" });

            // The connection failure must surface as exactly InvalidOperationException, with a
            // Turkish message, since ThrowsAsync rejects derived types.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetLicenseStatusAsync());

            Assert.StartsWith("BrisaRa sunucusuna bağlanılamadı", error.Message);
        }

        [Fact]
        public async Task Licence_ActiveAnswer_FillsTheCompany()
        {
            // validUntil is set 30 days past the current UTC time and formatted with the invariant
            // culture, so the licence counts as unexpired whenever and wherever the test runs.
            using (var server = new LocalHttpServer(_ => (200, "{\"isActive\":true,\"companyId\":\"8a0c2c1e-0000-4000-8000-0000000000aa\",\"companyName\":\"Çınar Matbaa\",\"membershipType\":\"Pro\",\"validUntil\":\"" + DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + "\"}")))
            {
                var client = Client(server);

                var licence = await client.GetLicenseStatusAsync();

                Assert.Equal("Pro", licence.MembershipType);
                // An active answer copies companyId and companyName onto the client's
                // CurrentCompanyId and CurrentCompanyName.
                Assert.Equal((new Guid("8a0c2c1e-0000-4000-8000-0000000000aa"), "Çınar Matbaa"), (client.CurrentCompanyId, client.CurrentCompanyName));
                Assert.NotEmpty(server.Requests);
                var request = server.Requests[0];
                // Licence status is read from /api/corel/license with no query string.
                Assert.Equal("/api/corel/license", request.Path + request.Query);
            }
        }
    }
}
