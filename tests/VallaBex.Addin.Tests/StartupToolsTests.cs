using System;
using System.Linq;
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
            using (var server = new LocalHttpServer(_ => (status, body)))
            {
                AutoUpdateService.UpdateUrl = server.Url + "update.json";
                return await AutoUpdateService.CheckForAvailableUpdateAsync();
            }
        }

        private static string Running(int buildDelta)
        {
            Version v = typeof(AutoUpdateService).Assembly.GetName().Version;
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

        [Theory]
        [InlineData(0)]
        [InlineData(-1)]
        public async Task UpdateCheck_SameOrOlderVersionIsNoUpdate(int buildDelta)
        {
            Version running = typeof(AutoUpdateService).Assembly.GetName().Version;
            string version = buildDelta == 0 ? running.Major + "." + running.Minor : (running.Major - 1) + ".9.9";

            Assert.Null(await CheckAgainst(200, "{\"Version\":\"" + version + "\"}"));
        }

        [Theory]
        [InlineData(500, "{\"Version\":\"99.0\"}")]
        [InlineData(200, "<html>bakım</html>")]
        public async Task UpdateCheck_ServerErrorIsAnErrorNotUpToDate(int status, string body)
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => CheckAgainst(status, body));
        }

        [Fact]
        public void ClusterArrange_GroupsTouchingLabelsAndGridsThemInReadingOrder()
        {
            // Two labels of two touching parts each, the lower one placed first; one loose part top right.
            var boxes = new[]
            {
                new ArrangeBox { Left = 0, Right = 10, Bottom = 0, Top = 10 },
                new ArrangeBox { Left = 10.05, Right = 20, Bottom = 0, Top = 10 },
                new ArrangeBox { Left = 0, Right = 10, Bottom = 30, Top = 40 },
                new ArrangeBox { Left = 5, Right = 15, Bottom = 35, Top = 45 },
                new ArrangeBox { Left = 50, Right = 55, Bottom = 38, Top = 43 },
            };
            var settings = new ClusterArrangeSettings();

            var clusters = ClusterArrangeEngine.Cluster(boxes, settings.Tolerance);
            var clusterBoxes = clusters.Select(c => ClusterArrangeEngine.Bounds(boxes, c)).ToList();
            var order = ClusterArrangeEngine.ReadingOrder(clusterBoxes);
            var ordered = order.Select(i => clusterBoxes[i]).ToList();
            var targets = ClusterArrangeEngine.GridTargets(ordered, settings.Columns, settings.GapX, settings.GapY,
                clusterBoxes.Min(b => b.Left), clusterBoxes.Max(b => b.Top));

            Assert.Equal(new[] { new[] { 0, 1 }, new[] { 2, 3 }, new[] { 4 } },
                clusters.Select(c => c.OrderBy(i => i).ToArray()).OrderBy(c => c[0]).ToArray());
            Assert.Equal(new[] { 0.0, 45, 50, 43, 0, 10 },
                ordered.SelectMany(b => new[] { b.Left, b.Top }).ToArray());
            Assert.Equal(new[] { (0.0, 45.0), (23.0, 45.0), (0.0, 27.0) },
                targets.Select(t => (t.Item1, t.Item2)).ToArray());
        }
    }
}
