/*
 * Computes the millimetre position of every label across pages, measured from each page's top-left
 * corner. A running label index is split into a page, a sheet within that page, and a row and
 * column within that sheet. Sheets fill left to right across SheetsX columns before moving down a
 * row. Labels inside a sheet fill left to right, then downward. Slots always runs Validate first,
 * so every divisor it uses is at least 1, and the settings class derives sheet and page sizes from
 * the counts and gaps.
 */
using System;
using System.Collections.Generic;

namespace VallaBex.Addin
{
    // ----------------------------------------------------------------------
    // Tabaka ızgarası (SheetGrid): etiketleri sayfa içinde tabakalara yerleştirir.
    // Ne XAML'a ne Corel'e dokunur. Bir tabaka dolunca yatayda sonraki tabakaya,
    // bir tabaka sırası dolunca alt sıraya geçilir. Tabaka başına CountX*CountY
    // etiket düşer.
    // ----------------------------------------------------------------------
    internal static class SheetGrid
    {
        /// <summary>
        /// Throws InvalidOperationException at the first rule that fails. Zero gaps are accepted;
        /// only negative gaps are rejected.
        /// </summary>
        public static void Validate(SheetGridSettings settings)
        {
            if (settings.LabelWidthMm <= 0 || settings.LabelHeightMm <= 0)
                throw new InvalidOperationException("Etiket en ve boy 0'dan büyük olmalıdır.");
            if (settings.GapXMm < 0 || settings.GapYMm < 0 || settings.SheetGapMm < 0)
                throw new InvalidOperationException("Aralıklar negatif olamaz.");
            if (settings.CountX < 1 || settings.CountY < 1 || settings.SheetsX < 1 || settings.SheetsY < 1)
                throw new InvalidOperationException("Yatay/dikey adetler ve tabaka adetleri en az 1 olmalıdır.");
            if (settings.TotalLabels < 1)
                throw new InvalidOperationException("Toplam etiket sayısı en az 1 olmalıdır.");
        }

        /// <summary>
        /// Worked example with CountX=2, CountY=3, SheetsX=2 and SheetsY=1: there are 6 labels per
        /// sheet and 12 per page. For i=15 this gives page 1, inPage 3, strip 0, inStrip 3, sheet
        /// row 0 and column 0, and label row 1, column 1.
        /// </summary>
        public static List<SheetSlot> Slots(SheetGridSettings settings)
        {
            Validate(settings);

            var slots = new List<SheetSlot>(settings.TotalLabels);
            int labelsPerSheet = settings.CountX * settings.CountY;
            int pageCap = settings.LabelsPerPage;

            for (int i = 0; i < settings.TotalLabels; i++)
            {
                int page = i / pageCap;
                int inPage = i % pageCap;
                int strip = inPage / labelsPerSheet;      // sayfa içindeki tabaka sırası
                int inStrip = inPage % labelsPerSheet;
                // Because inPage is below SheetsX*SheetsY*labelsPerSheet, strip stays below
                // SheetsX*SheetsY, which keeps sheetRow below SheetsY.
                int sheetRow = strip / settings.SheetsX;
                int sheetCol = strip % settings.SheetsX;
                int row = inStrip / settings.CountX;
                int col = inStrip % settings.CountX;

                slots.Add(new SheetSlot
                {
                    Page = page,
                    Index = i,
                    X = sheetCol * (settings.SheetWidthMm + settings.SheetGapMm)
                        + col * (settings.LabelWidthMm + settings.GapXMm),
                    Y = sheetRow * (settings.SheetHeightMm + settings.SheetGapMm)
                        + row * (settings.LabelHeightMm + settings.GapYMm),
                });
            }
            return slots;
        }
    }

    internal sealed class SheetGridSettings
    {
        public double LabelWidthMm, LabelHeightMm, GapXMm, GapYMm, SheetGapMm;
        public int CountX, CountY, SheetsX, SheetsY, TotalLabels;

        /// <summary>
        /// Gaps fall only between labels, so n labels contribute n-1 gaps; for example, 3 labels of
        /// 50 mm with 2 mm gaps make 154 mm.
        /// </summary>
        public double SheetWidthMm => CountX * LabelWidthMm + (CountX - 1) * GapXMm;
        public double SheetHeightMm => CountY * LabelHeightMm + (CountY - 1) * GapYMm;
        public int LabelsPerPage => CountX * CountY * SheetsX * SheetsY;
        /// <summary>
        /// Ceiling division: 13 labels at 12 per page give 2 pages. This needs LabelsPerPage to be
        /// nonzero, which Validate ensures before Slots uses it.
        /// </summary>
        public int PageCount => (TotalLabels + LabelsPerPage - 1) / LabelsPerPage;
        public double PageWidthMm => SheetsX * SheetWidthMm + (SheetsX - 1) * SheetGapMm;
        public double PageHeightMm => SheetsY * SheetHeightMm + (SheetsY - 1) * SheetGapMm;
    }

    // Sayfanın sol üst köşesinden mm; Y aşağı doğru.
    internal sealed class SheetSlot
    {
        /// <summary>
        /// Page is zero-based; Index is the label's position in the overall sequence.
        /// </summary>
        public int Page, Index;
        public double X, Y;
    }
}
