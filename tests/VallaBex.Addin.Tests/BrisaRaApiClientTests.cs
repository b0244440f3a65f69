using System;
using System.Globalization;
using System.Threading.Tasks;
using Xunit;

namespace VallaBex.Addin.Tests
{
    public class BrisaRaApiClientTests
    {
        private static BrisaRaApiClient Client(LocalHttpServer server)
        {
            return new BrisaRaApiClient(new BrisaRaApiSettings { BaseUrl = server.Url.TrimEnd('/'), ApiKey = "anahtar-1" });
        }

        [Fact]
        public async Task CustomerSearch_SendsKeyAndSearchAndParsesCustomers()
        {
            using (var server = new LocalHttpServer(_ => (200, "[{\"customerId\":\"8a0c2c1e-0000-4000-8000-000000000001\",\"name\":\"Çınar Reklam\",\"code\":\"C-01\",\"email\":\"info@cinar.test\"}]")))
            {
                var customers = await Client(server).GetCustomersAsync("çınar");

                Assert.Equal("Çınar Reklam", Assert.Single(customers).Name);
                Assert.Equal(new Guid("8a0c2c1e-0000-4000-8000-000000000001"), customers[0].CustomerId);
                Assert.NotEmpty(server.Requests);
                var request = server.Requests[0];
                Assert.Equal("anahtar-1", request.Headers["X-Api-Key"]);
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

                var page = await client.GetCustomerProductsAsync(customer, 2, 25, "etiket", false);
                await client.GetCustomerProductsAsync(customer, 2, 25, "etiket", false);
                Assert.Single(server.Requests);
                await client.GetCustomerProductsAsync(customer, 2, 25, "etiket", true);

                Assert.Equal(2, server.Requests.Count);
                Assert.Equal("/api/corel/customers/" + customer + "/products?page=2&pageSize=25&search=etiket", server.Requests[0].Path + server.Requests[0].Query);
                Assert.Equal((2, 3, 51), (page.Page, page.TotalPages, page.TotalCount));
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
                Assert.Equal(("PUT", "/api/corel/products/" + id), (request.Method, request.Path + request.Query));
                Assert.Contains("\"ProductName\":\"Yeni Etiket\"", request.Body);
                Assert.Contains("\"SalesRate\":14.25", request.Body);
            }
        }

        [Fact]
        public async Task ErrorStatus_BecomesReadableTurkishMessage()
        {
            using (var server = new LocalHttpServer(_ => (401, "{\"message\":\"Anahtar iptal edildi.\"}")))
            {
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Client(server).GetCustomersAsync(""));

                Assert.Equal("API anahtarı geçersiz veya iptal edilmiş (HTTP 401): Anahtar iptal edildi.", error.Message);
            }
        }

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
                Assert.Equal(Guid.Empty, client.CurrentCompanyId);
            }
        }

        [Fact]
        public async Task Licence_ServerUnreachable_Throws()
        {
            string baseUrl;
            using (var server = new LocalHttpServer(_ => (200, "{}"))) baseUrl = server.Url.TrimEnd('/');
            var client = new BrisaRaApiClient(new BrisaRaApiSettings { BaseUrl = baseUrl, ApiKey = "anahtar-1" });

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetLicenseStatusAsync());

            Assert.StartsWith("BrisaRa sunucusuna bağlanılamadı", error.Message);
        }

        [Fact]
        public async Task Licence_ActiveAnswer_FillsTheCompany()
        {
            using (var server = new LocalHttpServer(_ => (200, "{\"isActive\":true,\"companyId\":\"8a0c2c1e-0000-4000-8000-0000000000aa\",\"companyName\":\"Çınar Matbaa\",\"membershipType\":\"Pro\",\"validUntil\":\"" + DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + "\"}")))
            {
                var client = Client(server);

                var licence = await client.GetLicenseStatusAsync();

                Assert.Equal("Pro", licence.MembershipType);
                Assert.Equal((new Guid("8a0c2c1e-0000-4000-8000-0000000000aa"), "Çınar Matbaa"), (client.CurrentCompanyId, client.CurrentCompanyName));
                Assert.NotEmpty(server.Requests);
                var request = server.Requests[0];
                Assert.Equal("/api/corel/license", request.Path + request.Query);
            }
        }
    }
}
