using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace VallaBex.Addin.Tests
{
    public class BrisaRaApiClientTests
    {
        /// <summary>127.0.0.1'de boş bir portta BrisaRa sunucusu rolünü oynar; gelen istekleri kaydeder.</summary>
        private sealed class FakeServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly Func<HttpListenerRequest, string, (int, string)> _answer;
            public readonly ConcurrentQueue<(string Method, string Url, string ApiKey, string Body)> Requests = new ConcurrentQueue<(string, string, string, string)>();
            public string BaseUrl { get; }

            public FakeServer(Func<HttpListenerRequest, string, (int, string)> answer)
            {
                _answer = answer;
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                BaseUrl = "http://127.0.0.1:" + port;
                _listener.Prefixes.Add(BaseUrl + "/");
                _listener.Start();
                Task.Run(Serve);
            }

            private async Task Serve()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    Requests.Enqueue((context.Request.HttpMethod, context.Request.Url.PathAndQuery, context.Request.Headers["X-Api-Key"], body));
                    (int status, string answer) = _answer(context.Request, body);
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }

            public BrisaRaApiClient Client(string apiKey = "anahtar-1")
            {
                return new BrisaRaApiClient(new BrisaRaApiSettings { BaseUrl = BaseUrl, ApiKey = apiKey });
            }

            public void Dispose() { _listener.Close(); }
        }

        [Fact]
        public async Task CustomerSearch_SendsKeyAndSearchAndParsesCustomers()
        {
            using (var server = new FakeServer((r, b) => (200, "[{\"customerId\":\"8a0c2c1e-0000-4000-8000-000000000001\",\"name\":\"Çınar Reklam\",\"code\":\"C-01\",\"email\":\"info@cinar.test\"}]")))
            {
                var customers = await server.Client().GetCustomersAsync("çınar");

                Assert.Equal("Çınar Reklam", Assert.Single(customers).Name);
                Assert.Equal(new Guid("8a0c2c1e-0000-4000-8000-000000000001"), customers[0].CustomerId);
                Assert.True(server.Requests.TryPeek(out var request));
                Assert.Equal("anahtar-1", request.ApiKey);
                Assert.Equal("/api/corel/customers?search=%C3%A7%C4%B1nar", request.Url);
            }
        }

        [Fact]
        public async Task CustomerProducts_PassPagingAndAreCachedUntilForceRefresh()
        {
            using (var server = new FakeServer((r, b) => (200, "{\"items\":[{\"productId\":\"8a0c2c1e-0000-4000-8000-000000000002\",\"productCode\":\"ETK-7\",\"productName\":\"Etiket\",\"salesRate\":12.5}],\"page\":2,\"totalPages\":3,\"totalCount\":51}")))
            {
                var client = server.Client();
                var customer = new Guid("8a0c2c1e-0000-4000-8000-000000000001");

                var page = await client.GetCustomerProductsAsync(customer, 2, 25, "etiket", false);
                await client.GetCustomerProductsAsync(customer, 2, 25, "etiket", false);
                Assert.Single(server.Requests);
                await client.GetCustomerProductsAsync(customer, 2, 25, "etiket", true);

                Assert.Equal(2, server.Requests.Count);
                Assert.Equal("/api/corel/customers/" + customer + "/products?page=2&pageSize=25&search=etiket", server.Requests.ToArray()[0].Url);
                Assert.Equal((2, 3, 51), (page.Page, page.TotalPages, page.TotalCount));
                Assert.Equal(12.5m, Assert.Single(page.Items).SalesRate);
            }
        }

        [Fact]
        public async Task UpdateProduct_PutsTheRequestAndReturnsTheServerResult()
        {
            using (var server = new FakeServer((r, b) => (200, "{\"productId\":\"8a0c2c1e-0000-4000-8000-000000000002\",\"productCode\":\"ETK-8\",\"message\":\"Güncellendi\"}")))
            {
                var id = new Guid("8a0c2c1e-0000-4000-8000-000000000002");

                var result = await server.Client().UpdateProductAsync(id, new BrisaRaProductUpdateRequest { ProductName = "Yeni Etiket", SalesRate = 14.25m });

                Assert.Equal(("ETK-8", id), (result.ProductCode, result.ProductId));
                Assert.True(server.Requests.TryPeek(out var request));
                Assert.Equal(("PUT", "/api/corel/products/" + id), (request.Method, request.Url));
                Assert.Contains("\"ProductName\":\"Yeni Etiket\"", request.Body);
                Assert.Contains("\"SalesRate\":14.25", request.Body);
            }
        }

        [Fact]
        public async Task ErrorStatus_BecomesReadableTurkishMessage()
        {
            using (var server = new FakeServer((r, b) => (401, "{\"message\":\"Anahtar iptal edildi.\"}")))
            {
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => server.Client().GetCustomersAsync(""));

                Assert.Equal("API anahtarı geçersiz veya iptal edilmiş (HTTP 401): Anahtar iptal edildi.", error.Message);
            }
        }

        [Theory]
        [InlineData(403, "{\"message\":\"Corel eklentisi kullanım hakkı yok.\"}", "Corel eklentisi kullanım hakkı yok.")]
        [InlineData(200, "{\"isActive\":false,\"message\":\"Üyelik askıya alındı.\"}", "Üyelik askıya alındı.")]
        [InlineData(200, "{\"isActive\":true,\"companyName\":\"Çınar\",\"membershipType\":\"Pro\",\"validUntil\":\"2020-01-31T00:00:00Z\"}", "süresi")]
        public async Task Licence_RefusedOrExpired_Throws(int status, string answer, string expected)
        {
            using (var server = new FakeServer((r, b) => (status, answer)))
            {
                var client = server.Client();

                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetLicenseStatusAsync());

                Assert.Contains(expected, error.Message);
                Assert.Equal(Guid.Empty, client.CurrentCompanyId);
            }
        }

        [Fact]
        public async Task Licence_ServerUnreachable_Throws()
        {
            string baseUrl;
            using (var server = new FakeServer((r, b) => (200, "{}"))) baseUrl = server.BaseUrl;
            var client = new BrisaRaApiClient(new BrisaRaApiSettings { BaseUrl = baseUrl, ApiKey = "anahtar-1" });

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetLicenseStatusAsync());

            Assert.StartsWith("BrisaRa sunucusuna bağlanılamadı", error.Message);
        }

        [Fact]
        public async Task Licence_ActiveAnswer_FillsTheCompany()
        {
            using (var server = new FakeServer((r, b) => (200, "{\"isActive\":true,\"companyId\":\"8a0c2c1e-0000-4000-8000-0000000000aa\",\"companyName\":\"Çınar Matbaa\",\"membershipType\":\"Pro\",\"validUntil\":\"" + DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + "\"}")))
            {
                var client = server.Client();

                var licence = await client.GetLicenseStatusAsync();

                Assert.Equal("Pro", licence.MembershipType);
                Assert.Equal((new Guid("8a0c2c1e-0000-4000-8000-0000000000aa"), "Çınar Matbaa"), (client.CurrentCompanyId, client.CurrentCompanyName));
                Assert.True(server.Requests.TryPeek(out var request));
                Assert.Equal("/api/corel/license", request.Url);
            }
        }
    }
}
