using Corel.Interop.VGCore;
using Microsoft.Win32;
using System.IO.Compression;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Xml.XPath;
using Window = System.Windows.Window;

namespace VallaBex.Addin
{
    /// <summary>
    /// Interaction logic for ControlUI.xaml
    /// </summary>
    public partial class ControlUI : System.Windows.Controls.UserControl
    {
        private void ApplyBaskiPdfSettings(Document document, bool selectionOnly)
        {
            if (CorelMajorVersion() >= BaskiPdfX4MinimumVersion && TryLoadBaskiPdfX4Preset(document))
            {
                dynamic pdf = document.PDFSettings;
                pdf.PublishRange = selectionOnly ? 3 : 0;
                pdf.IncludeBleed = true;
                pdf.Bleed = BaskiPdfBleedRawUnits;
                pdf.ColorMode = 3;
                return;
            }

            dynamic manualPdf = document.PDFSettings;
            manualPdf.PublishRange = selectionOnly ? 3 : 0;
            manualPdf.Author = "User";
            manualPdf.Subject = "";
            manualPdf.Keywords = "";
            manualPdf.BitmapCompression = 2;
            manualPdf.JPEGQualityFactor = 10;
            manualPdf.TextAsCurves = false;
            manualPdf.EmbedFonts = true;
            manualPdf.EmbedBaseFonts = true;
            manualPdf.TrueTypeToType1 = true;
            manualPdf.SubsetFonts = true;
            manualPdf.SubsetPct = 80;
            manualPdf.CompressText = true;
            manualPdf.Encoding = 1;
            manualPdf.DownsampleColor = true;
            manualPdf.DownsampleGray = true;
            manualPdf.DownsampleMono = true;
            manualPdf.ColorResolution = 200;
            manualPdf.MonoResolution = 600;
            manualPdf.GrayResolution = 200;
            manualPdf.Hyperlinks = false;
            manualPdf.Bookmarks = false;
            manualPdf.Thumbnails = false;
            manualPdf.Startup = 0;
            manualPdf.ComplexFillsAsBitmaps = false;
            manualPdf.Overprints = true;
            manualPdf.Halftones = false;
            manualPdf.MaintainOPILinks = false;
            manualPdf.FountainSteps = 256;
            manualPdf.EPSAs = 1;
            manualPdf.pdfVersion = 4;
            manualPdf.IncludeBleed = true;
            manualPdf.Bleed = BaskiPdfBleedRawUnits;
            manualPdf.Linearize = false;
            manualPdf.CropMarks = false;
            manualPdf.RegistrationMarks = false;
            manualPdf.DensitometerScales = false;
            manualPdf.FileInformation = false;
            manualPdf.ColorMode = 3;
            manualPdf.ColorProfile = 1;
            manualPdf.EmbedFilename = "";
            manualPdf.EmbedFile = false;
            manualPdf.JP2QualityFactor = 10;
            manualPdf.TextExportMode = 0;
            manualPdf.PrintPermissions = 0;
            manualPdf.EditPermissions = 0;
            manualPdf.ContentCopyingAllowed = false;
            manualPdf.OpenPassword = "";
            manualPdf.PermissionPassword = "";
            manualPdf.EncryptType = 1;
            manualPdf.OutputSpotColorsAs = 0;
            manualPdf.OverprintBlackLimit = 95;
        }
    }
}
