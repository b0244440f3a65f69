/*
 * Tests for locating design files and for the product, pricing, sales and upload helpers.
 * Folder-path parsing and the local scan run against paths under the temp directory. File-name
 * building, cost evaluation and the sales-line arithmetic are checked with fixed numbers. Cloud
 * uploads are sent to a `LocalHttpServer` whose handler returns a status and body, and which
 * records every request so the tests can inspect method, path, query, headers and body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using VallaBex.Addin;
using Xunit;

namespace VallaBex.Addin.Tests
{
    public class ProductsDocumentsTests
    {
        [Fact]
        public void FromPath_FindsADesignSavedInTheCompanyCustomerProductFolders()
        {
            string root = Path.Combine(Path.GetTempPath(), "BrisaRa Tasarımlar");
            string file = Path.Combine(root, "Acme Reklam", "C001", "K-01", "K-01 Sticker.cdr");

            // The path is root, then company, customer and product folders, then the file; the
            // three folder names are read back as they are written, not as ids.
            DesignDocumentLink link = DesignDocumentLink.FromPath(file, null, root);

            Assert.NotNull(link);
            Assert.Equal(new[] { "Acme Reklam", "C001", "K-01" }, new[] { link.CompanyFolder, link.CustomerFolder, link.ProductFolder });
        }

        [Fact]
        public void FromPath_StillReadsTheIdsOfLegacyGuidFolders()
        {
            string root = Path.Combine(Path.GetTempPath(), "BrisaRa Tasarımlar");
            Guid company = Guid.NewGuid(), customer = Guid.NewGuid(), product = Guid.NewGuid();
            // "N" formats each GUID as 32 hex digits with no dashes, which is the folder form the
            // legacy layout is parsed from.
            string file = Path.Combine(root, company.ToString("N"), customer.ToString("N"), product.ToString("N"), "x.cdr");

            DesignDocumentLink link = DesignDocumentLink.FromPath(file, root);

            Assert.True(link.Valid);
            Assert.Equal(new[] { company, customer, product }, new[] { link.CompanyId, link.CustomerId, link.ProductId });
        }

        [Fact]
        public void LocalDesignScan_IndexesProductFoldersAndFindsTheOrderLineFile()
        {
            string customer = Path.Combine(Path.GetTempPath(), "products-tests-" + Guid.NewGuid().ToString("N"), "Acme Reklam", "C001");
            Directory.CreateDirectory(Path.Combine(customer, "K-01"));
            File.WriteAllText(Path.Combine(customer, "K-01", "K-01 Sticker.cdr"), "");
            File.WriteAllText(Path.Combine(customer, "K-01", "SIP-0042-2 Ön yüz.cdr"), "");
            File.WriteAllText(Path.Combine(customer, "K-01", "notlar.txt"), "");
            var files = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            // Folder names become dictionary keys, each holding the .cdr file names in that
            // folder; "notlar.txt" is left out.
            LocalDesignScan.AddProductFolders(customer, files);

            // The key is found as "k-01" here and as "K-01" below, because the dictionary ignores
            // case.
            Assert.Equal(new[] { "K-01 Sticker.cdr", "SIP-0042-2 Ön yüz.cdr" }, files["k-01"].OrderBy(x => x, StringComparer.Ordinal));
            Assert.True(LocalDesignScan.HasOrderLineFile(files["K-01"], "SIP-0042-2"));
            // "SIP-0042-21.cdr" begins with the code but continues with another digit, so a bare
            // prefix match is not enough to count as the order line's file.
            Assert.False(LocalDesignScan.HasOrderLineFile(new[] { "SIP-0042-21.cdr", "K-01 Sticker.cdr" }, "SIP-0042-2"));
        }

        [Fact]
        public void PrintFileNameParts_TakesFirstWordsAndTheCode()
        {
            // The result is the first word of the company, the first word of the product and the
            // trimmed code.
            Assert.Equal(new[] { "Acme", "Parfüm", "K-01" },
                DesignProductDefaults.PrintFileNameParts("Acme Reklam Ltd.", "Parfüm Etiketi 100 mm", " K-01 "));
            // A whitespace-only company and a null code are dropped instead of producing empty
            // parts.
            Assert.Equal(new[] { "Parfüm" }, DesignProductDefaults.PrintFileNameParts("  ", "Parfüm", null));
        }

        [Fact]
        public void DesignProductFileName_CarriesTheRoundedSize()
        {
            // Outer spaces are trimmed, the double space becomes a single underscore, and the
            // width and height are appended in millimetres.
            Assert.Equal("Parfum_Etiketi_100_mm_x_20_mm_ebatında.cdr",
                DesignProductDefaults.BuildDesignProductFileName(" Parfum  Etiketi ", 100, 20));
        }

        [Fact]
        public async Task CostEngine_PricesTheDialogsRequest()
        {
            // Quantity 1 at unit price 12.345 gives 12.345 before rounding to two places.
            var result = await new ProductCostEngine().EvaluateAsync(
                new DesignPricingRequest { CustomerId = Guid.NewGuid(), Quantity = 1, Unit = new ProductPricingUnit() },
                new ProductCostControl { UnitPrice = 12.345m, CurrencyCode = " eur" }, CancellationToken.None);

            Assert.True(result.IsSuccess);
            // 12.35 rules out round-half-to-even, which would give 12.34 for 12.345.
            Assert.Equal(12.35m, result.Total);
            // The currency code " eur" comes back trimmed and upper-cased.
            Assert.Equal("EUR", result.CurrencyCode);
        }

        [Fact]
        public async Task CostEngine_ReportsWhatItCannotPriceInsteadOfThrowing()
        {
            var request = new DesignPricingRequest { CustomerId = Guid.NewGuid(), Quantity = 1, Unit = new ProductPricingUnit() };

            // With no cost control there is nothing to price, and the engine must return a failed
            // result with a message instead of throwing.
            var result = await new ProductCostEngine().EvaluateAsync(request, null, CancellationToken.None);

            Assert.False(result.IsSuccess);
            Assert.False(string.IsNullOrWhiteSpace(result.Message));
        }

        [Fact]
        public void SalesLineDraft_TotalsWithLineDiscountAndTheChosenVat()
        {
            var draft = new BrisaRaSalesLineDraft
            {
                Product = new BrisaRaProductSummary { SalesRate = 99m, TaxRate = 20m },
                Quantity = 3, UnitPrice = 10m, DiscountPercent = 10m, TaxRateOverride = 10m
            };

            // Gross 3 × 10 = 30, a 10% discount of 3, net 27, VAT at the 10% override (not the
            // product's 20%) = 2.70, total 29.70. The product's SalesRate of 99 plays no part
            // because UnitPrice is set.
            Assert.Equal(new[] { 30m, 3m, 27m, 2.70m, 29.70m }, new[] { draft.Gross, draft.Discount, draft.Net, draft.Vat, draft.Total });
        }

        [Fact]
        public async Task CloudUpload_CustomServiceReceivesTheFileFolderAndApiKey()
        {
            using (var server = new LocalHttpServer(_ => (200, "{}")))
            {
                string file = TempFile("a.cdr", "tasarım");
                var settings = new BrisaRaApiSettings { StorageProvider = "BrisaRaStorage", StorageServiceUrl = server.Url, StorageServiceApiKey = "k-123", StorageFolder = "Müşteri" };

                await new CloudStorageService(settings).UploadAsync(file);

                var request = server.Requests.Single();
                Assert.Equal("POST /files", request.Method + " " + request.Path);
                // The API key travels in the X-Api-Key header, and the folder and the file's bytes
                // travel in the POST body to /files.
                Assert.Equal("k-123", request.Headers["X-Api-Key"]);
                Assert.Contains("Müşteri", request.Body);
                Assert.Contains("tasarım", request.Body);
            }
        }

        [Fact]
        public async Task CloudUpload_DropboxArgumentHeaderIsEscapedAscii()
        {
            using (var server = new LocalHttpServer(_ => (200, "{}")))
            {
                string file = TempFile("a.cdr", "x");
                var settings = new BrisaRaApiSettings { StorageProvider = "Dropbox", StorageAccessToken = "tok", StorageFolder = "Corel Tasarımları" };

                // `DropboxContentUrl` is redirected to the local server; the trailing slash is
                // trimmed because paths are appended to it.
                await new CloudStorageService(settings) { DropboxContentUrl = server.Url.TrimEnd('/') }.UploadAsync(file);

                string header = server.Requests.Single().Headers["Dropbox-API-Arg"];
                Assert.True(header.All(c => c < 128), header);
                Assert.Contains("\"path\":\"/Corel Tasarımları/a.cdr\"", Regex.Unescape(header));
            }
        }

        [Fact]
        public async Task CloudUpload_GoogleDriveCreatesTheFolderAndUploadsIntoItsId()
        {
            using (var server = new LocalHttpServer(r =>
                (200, r.Method == "GET" ? "{\"files\":[]}" : r.Path == "/drive/v3/files" ? "{\"id\":\"FOLDER-1\"}" : "{\"id\":\"FILE-1\"}")))
            {
                string file = TempFile("a.cdr", "x");
                var settings = new BrisaRaApiSettings { StorageProvider = "GoogleDrive", StorageAccessToken = "tok", StorageFolder = "Corel Tasarımları" };

                await new CloudStorageService(settings) { GoogleDriveUrl = server.Url.TrimEnd('/') }.UploadAsync(file);

                // The order is fixed: search for the folder, create it because none was found,
                // then upload into it.
                Assert.Equal(new[] { "GET /drive/v3/files", "POST /drive/v3/files", "POST /upload/drive/v3/files" },
                    server.Requests.Select(r => r.Method + " " + r.Path).ToArray());
                Assert.Contains("name='Corel Tasarımları'", Uri.UnescapeDataString(server.Requests[0].Query));
                // The upload body names the id returned by the folder-creation call as its parent.
                Assert.Contains("\"parents\":[\"FOLDER-1\"]", server.Requests[2].Body);
            }
        }

        /// <summary>
        /// Each file gets its own new directory, so the bare name "a.cdr" can be reused without
        /// collisions and still appear unchanged in upload paths.
        /// </summary>
        private static string TempFile(string name, string content)
        {
            string directory = Path.Combine(Path.GetTempPath(), "products-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, name);
            File.WriteAllText(path, content, Encoding.UTF8);
            return path;
        }
    }
}
