/*
 * Tests the update check and installer against a local HTTP server. CheckAgainst points the static
 * AutoUpdateService.UpdateUrl at that server and restores the old URL afterwards, so the tests
 * share that static state. Running builds version strings relative to the add-in assembly's own
 * version. A newer version must come back as update info, an equal one as null, and a failed or
 * unparsable answer as an InvalidOperationException. An installer URL over plain http must be
 * refused before any request is sent.
 */
using System;
using System.Threading.Tasks;
using VallaBex.Addin;
using Xunit;

namespace VallaBex.Addin.Tests
{
    public class StartupToolsTests
    {
        // Serves the answer to the update check on 127.0.0.1 and returns what the check made of it.
        private static async Task<AutoUpdateService.CorelUpdateInfo> CheckAgainst(int status, string body)
        {
            // Kept so the finally block can put the shared URL back even when the check throws.
            string saved = AutoUpdateService.UpdateUrl;
            using (var server = new LocalHttpServer(_ => (status, body)))
            {
                AutoUpdateService.UpdateUrl = server.Url + "update.json";
                try { return await AutoUpdateService.CheckForAvailableUpdateAsync(); }
                finally { AutoUpdateService.UpdateUrl = saved; }
            }
        }

        private static string Running(int buildDelta)
        {
            Version v = typeof(AutoUpdateService).Assembly.GetName().Version;
            // Build is clamped at zero because it is -1 when unset; for 1.4.7 and a delta of 1
            // this gives "1.4.8".
            return v.Major + "." + v.Minor + "." + (Math.Max(0, v.Build) + buildDelta);
        }

        [Fact]
        public async Task UpdateCheck_ANewerVersionComesBack()
        {
            string newer = Running(1);
            var info = await CheckAgainst(200, "{\"Version\":\"" + newer + "\",\"Url\":\"http://127.0.0.1/VallaBex-setup.exe\"}");

            Assert.NotNull(info);
            Assert.Equal(newer, info.Version);
            Assert.Equal("http://127.0.0.1/VallaBex-setup.exe", info.Url);
        }

        [Fact]
        public async Task UpdateCheck_SameVersionIsNoUpdate()
        {
            Version running = typeof(AutoUpdateService).Assembly.GetName().Version;

            // Only Major.Minor is sent, so the check must treat that as not newer.
            Assert.Null(await CheckAgainst(200, "{\"Version\":\"" + running.Major + "." + running.Minor + "\"}"));
        }

        [Theory]
        [InlineData(500, "{\"Version\":\"99.0\"}")]
        [InlineData(200, "<html>bakım</html>")]
        public async Task UpdateCheck_ServerErrorIsAnErrorNotUpToDate(int status, string body)
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => CheckAgainst(status, body));
        }

        [Fact]
        public async Task UpdateInstall_AnInstallerOverPlainHttpIsNotDownloaded()
        {
            using (var server = new LocalHttpServer(_ => (200, "{}")))
            {
                var info = new AutoUpdateService.CorelUpdateInfo { Version = Running(1), Url = server.Url + "VallaBex-setup.exe" };

                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => AutoUpdateService.CloseInstallAndRestartAsync(info));
                Assert.Contains("https", error.Message);
                // An empty request log proves the refusal came before any download.
                Assert.Empty(server.Requests);
            }
        }
    }
}
