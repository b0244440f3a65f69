/*
 * Holds numbering options: text-valued start, columns, rows and steps (defaults "0001", 1 by 10),
 * two flags, and a barcode integer.
 */
namespace VallaBex.Addin
{
    internal sealed class NumberingSettings
    {
        public bool ConvertText { get; set; }
        public string Start { get; set; } = "0001";
        public string Columns { get; set; } = "1";
        public string Rows { get; set; } = "10";
        public string StepX { get; set; } = "50";
        public string StepY { get; set; } = "30";
        public bool BottomUp { get; set; }
        public int Barcode { get; set; }
    }
}
