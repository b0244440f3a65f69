using System.Linq;
using VallaBex.Addin;
using Xunit;

namespace VallaBex.Addin.Tests
{
    public class SheetGridTests
    {
        [Fact]
        public void Slots_FillSheetsAcrossThenStartANewPage()
        {
            var grid = new SheetGridSettings
            {
                LabelWidthMm = 10, LabelHeightMm = 10, GapXMm = 1, GapYMm = 1, SheetGapMm = 5,
                CountX = 2, CountY = 2, SheetsX = 2, SheetsY = 1, TotalLabels = 9
            };

            var slots = SheetGrid.Slots(grid);

            Assert.Equal(new[] { (0, 0.0, 0.0), (0, 11, 0), (0, 0, 11), (0, 11, 11), (0, 26, 0), (0, 37, 0), (0, 26, 11), (0, 37, 11), (1, 0, 0) },
                slots.Select(s => (s.Page, s.X, s.Y)).ToArray());
            Assert.Equal(2, grid.PageCount);
            Assert.Equal(47, grid.PageWidthMm);
        }
    }
}
