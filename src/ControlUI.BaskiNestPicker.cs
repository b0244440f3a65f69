/*
 * Builds the "Baskı Sayfalarını Birleştir" tool's first two steps. The toolbar handler walks every
 * page of every open CorelDRAW document and turns each one into a picker row with a readable
 * label. It then shows a modal checkbox dialog and passes only the checked rows on to the settings
 * dialog. Labels come from the document's stored customer and product link, with the file name as
 * a fallback. BaskiNestDetectSize measures a page by the bounds of its shapes in millimetres, and
 * every step goes through the shared _corelApplication instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Corel.Interop.VGCore;
using Microsoft.Win32;
using Path = System.IO.Path;
using MessageBox = System.Windows.MessageBox;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;
using DataGridCellInfo = System.Windows.Controls.DataGridCellInfo;
using StringBuilder = System.Text.StringBuilder;
using TextBlock = System.Windows.Controls.TextBlock;
using CheckBox = System.Windows.Controls.CheckBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Page = Corel.Interop.VGCore.Page;
using Shape = Corel.Interop.VGCore.Shape;
using Window = System.Windows.Window;
using Point = System.Windows.Point;

namespace VallaBex.Addin
{
    public partial class ControlUI : UserControl
    {
        private const string ObralorFillNamePrefix = "DV6 ";
        private double _obralorFillTotalGrams;
        private double _obralorFillTotalZ;
        private double _obralorFillCoefficient;
        private string _obralorSelectionInfoLast;
        private string _documentLinkSnapshot;
        private int _documentLinkGeneration;
        private bool _findingDocumentProduct;
        private string _resolvedDocumentSnapshot;
        private string _resolvedDocumentDisplay;
        private bool _dtfContourRunning;
        private int? _dtfBackgroundRgb;
        private const double DtfCutMarginMm = 10.0;
        private const double DtfFrameMaxMm = 1000.0;
        private const double DtfFrameSingleMm = 1300.0;
        private const double DtfSheetMaxMm = 350.0;
        private const double DtfSheetMinMm = 200.0;
        private bool _dtfMultiRunning;
        private DtfRunSnapshot _dtfRun;
        private bool _localDesignCacheLoaded;
        private NestCandidate _nestContainer;
        private bool _nestRunning;
        private bool _updatingNestAttempts;
        private int _nestAttemptCounter;
        private int _orderLineLoadVersion;
        private bool _updatingOrderLines;
        private HashSet<Guid> _orderLineProducts;
        /// <summary>
        /// Being static, this flag is shared by every ControlUI instance in the process, not kept
        /// per control.
        /// </summary>
        private static bool _startupUpdatePromptShown;
        private readonly Corel.Interop.VGCore.Application _corelApplication;
        private readonly DIVGApplicationEvents_Event _applicationEvents;
        private bool _isSubscribed;

        // ----- Fiil dosyaları: API'den seçili ürünün tasarım dosyaları -----
        private const int ProductImageDownloadConcurrency = 4;

        // ----- Hesap makinesi: bellek, KDV ve para birimi -----

        private bool _stateLoaded;

        // ----- Sekme sürükle-bırak -----
        private bool _tabDragWired;
        private TabItem _tabBeingDragged;
        private Point _tabDragStartPoint;
        private bool _tabDragActive;


        private bool _updatingLists;
        private HotKeyService _dockerHotKey;

        private const string AddListItem = "＋ Ekle…";
        private const string DeleteListItem = "− Seçili olanı sil…";
        private const string DockerGuid = "735cab5d-010d-4847-b430-ea9153a4085d";

        private const string RolandPaletteRelativePath =
            @"Corel\CorelDRAW Graphics Suite\25\Color\Palettes\Spot\Roland\Roland VersaWorks.xml";

        private const string CadlinkPaletteRelativePath =
            @"Corel\CorelDRAW Graphics Suite\25\Color\Palettes\Spot\Roland\CadlinkSpotsColors x5.xml";

        private BrisaRaApiSettings _apiSettings;
        private BrisaRaApiClient _apiClient;
        private bool _customersLoaded;
        private int _customerSearchVersion;
        private int _fileCustomerSearchVersion;
        private int _fileProductLoadVersion;
        private bool _updatingFileCustomerSelector;
        private bool _fileCustomersLoaded;
        private bool _updatingCustomerSelector;

        private BrisaRaDocumentDetail _documentCopySource;
        private BrisaRaCustomerProduct _documentPrefillProduct;

        // Önbelleklenmiş müşteri listesi (oturum içinde).
        private List<BrisaRaCustomer> _customerCache;
        private Task<List<BrisaRaCustomer>> _customerCacheTask;
        private int _customerDetailsVersion;
        private int _customerProductsVersion;
        private const int CustomerPageSize = 25;
        private const int ProductFileNameMaxLength = 24;

        private bool _licenseActive;
        private bool _checkingLicense;
        private const string MembershipUrl = "https://brisara.example/urunler/corel-eklentisi";

        private bool _duplicateUiReady;
        private bool _updateCheckCompleted;
        private AutoUpdateService.CorelUpdateInfo _availableUpdate;
        private bool _updatingDuplicateFields;
        private const string ProductionToggleSequence = "yalamdumyam";
        private int _selectionBusinessContextVersion;
        private const int BaskiPdfX4MinimumVersion = 24;
        private const int BaskiPdfBleedRawUnits = 2000;
        private bool _dtfUseSymbolsRestoring;


        /// <summary>
        /// Win32 import that asks Windows to bring the given window handle to the foreground;
        /// SetFocus below gives keyboard focus to a handle.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr hWnd);

        // ----- Baskı Sayfalarını Birleştir -----

        private void ToolBaskiNest_Click(object sender, RoutedEventArgs e)
        {
            // Every failure in the steps below ends in one exclamation message box titled with the
            // tool name, including the no-document check, so nothing reaches the host as an
            // unhandled exception.
            try
            {
                // A null application or zero open documents is reported through the catch below
                // rather than opening an empty picker.
                if (_corelApplication == null || _corelApplication.Documents.Count == 0)
                {
                    throw new InvalidOperationException("Açık bir CorelDRAW belgesi bulunamadı.");
                }

                // Rows are built in document order and then page order, and the picker groups them
                // again by document.
                var rows = new List<BaskiNestPickerRow>();
                foreach (Document doc in _corelApplication.Documents)
                {
                    foreach (Page pg in doc.Pages)
                    {
                        // TypeKey is read before Add, so the keys run 0, 1, 2 and so on without
                        // repeats. For example, documents with 2 and 3 pages give the keys 0 to 4.
                        rows.Add(new BaskiNestPickerRow
                        {
                            Document = doc,
                            Page = pg,
                            Label = BaskiNestPageLabel(doc, pg),
                            TypeKey = rows.Count // tasarım eşliği bilinmiyor: her sayfa ayrı tasarım
                        });
                    }
                }

                // The picker returns false on cancel and also when nothing was checked. This means
                // the settings dialog only ever receives a non-empty selection.
                if (!ShowBaskiNestPickerDialog(rows, out var selected))
                {
                    return;
                }

                ShowBaskiNestSettingsDialog(selected);
            }
            catch (Exception ex)
            {
                CorelHost.Message(ex.Message, "Baskı Sayfalarını Birleştir", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private string BaskiNestDocumentLabel(Document document)
        {
            // Any exception while reading the document link is swallowed, and the label falls back
            // to the file name below.
            try
            {
                var link = ReadDocumentLink(document);
                if (link != null && !string.IsNullOrWhiteSpace(link.ProductName))
                {
                    // A link with customer "A" and product "B" gives "A – B". A blank customer
                    // gives just "B", and a blank product skips the link entirely.
                    return string.IsNullOrWhiteSpace(link.CustomerName)
                        ? link.ProductName.Trim()
                        : link.CustomerName.Trim() + " – " + link.ProductName.Trim();
                }
            }
            catch
            {
            }

            // A null document name becomes "Adsız", and the extension is stripped, so "poster.cdr"
            // becomes "poster".
            return Path.GetFileNameWithoutExtension(document.Name ?? "Adsız");
        }

        private string BaskiNestPageLabel(Document document, Page page)
        {
            // An unnamed page adds nothing, so its label equals the document label. A named page
            // adds " · " and the name.
            var pageName = string.IsNullOrWhiteSpace(page.Name) ? string.Empty : " · " + page.Name;
            return BaskiNestDocumentLabel(document) + pageName;
        }

        private static bool BaskiNestLooksLikeBaskiPage(string pageName)
        {
            // The match is an ordinal, case-insensitive substring test, so "baski-1" and "ONBASKI"
            // match. A name spelled with the dotless "ı", such as "Baskı", does not match.
            return !string.IsNullOrWhiteSpace(pageName)
                && pageName.IndexOf("Baski", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool ShowBaskiNestPickerDialog(List<BaskiNestPickerRow> rows, out List<BaskiNestPickerRow> selected)
        {
            // The out list is assigned before the dialog opens, so callers always get a list,
            // which stays empty on cancel.
            selected = new List<BaskiNestPickerRow>();
            var checkboxes = new List<CheckBox>();
            var panel = new StackPanel { Margin = new Thickness(14, 8, 14, 8) };
            // GroupBy keeps the order in which documents first appear, and each group gets a bold
            // header with the document label.
            foreach (var group in rows.GroupBy(r => r.Document))
            {
                var headerText = new TextBlock
                {
                    Text = BaskiNestDocumentLabel(group.Key),
                    FontWeight = FontWeights.Bold,
                    FontSize = 14,
                    Margin = new Thickness(0, 10, 0, 2)
                };
                panel.Children.Add(headerText);
                foreach (var row in group)
                {
                    // The pre-check only sets the starting state, and the user can still tick or
                    // untick any page.
                    var preCheck = BaskiNestLooksLikeBaskiPage(row.Page.Name);
                    // The row is stored in Tag so the checked boxes map straight back to their
                    // rows after the dialog closes.
                    var check = new CheckBox
                    {
                        Content = string.IsNullOrWhiteSpace(row.Page.Name) ? "(adsız sayfa)" : row.Page.Name,
                        Tag = row,
                        FontSize = 13,
                        Margin = new Thickness(22, 3, 0, 3),
                        IsChecked = preCheck
                    };
                    checkboxes.Add(check);
                    panel.Children.Add(check);
                }
            }

            var scroll = new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            var okButton = LabelFormButton("Devam", 38);
            okButton.IsDefault = true;
            var cancelButton = LabelFormButton("İptal", 38);
            // With IsCancel set, Esc or this button closes the modal dialog with a false result,
            // so no handler is needed for it.
            cancelButton.IsCancel = true;
            var buttons = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = 2,
                Margin = new Thickness(14, 6, 14, 14)
            };
            // Cancel is added first, so it takes the left column of the two-column grid and Devam
            // the right.
            buttons.Children.Add(cancelButton);
            buttons.Children.Add(okButton);
            var prompt = new TextBlock
            {
                Text = "Birleştirmeye dahil edilecek sayfaları işaretleyin (adında \"Baski\" geçenler önceden işaretli):",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(14, 14, 14, 2),
                TextWrapping = TextWrapping.Wrap
            };
            var dock = new DockPanel();
            DockPanel.SetDock(prompt, Dock.Top);
            dock.Children.Add(prompt);
            DockPanel.SetDock(buttons, Dock.Bottom);
            dock.Children.Add(buttons);
            // A DockPanel's last child fills the remaining space, so the scroll area must be added
            // after the docked prompt and buttons to sit between them.
            dock.Children.Add(scroll);

            var dialog = new Window
            {
                Title = "Baskı Sayfalarını Birleştir · Kaynak Seç",
                Width = 560,
                Height = 560,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = dock,
                Background = Brushes.WhiteSmoke
            };
            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return true.
            okButton.Click += (s, args) => { dialog.DialogResult = true; };
            PrepareModernWindow(dialog, null);
            var ok = dialog.ShowDialog() == true;
            if (ok)
            {
                // IsChecked is nullable, so only an explicit true counts as selected.
                selected = checkboxes
                    .Where(c => c.IsChecked == true)
                    .Select(c => (BaskiNestPickerRow)c.Tag)
                    .ToList();
            }

            // The method returns true only when the user confirmed and at least one page was
            // checked.
            return ok && selected.Count > 0;
        }

        /// <summary>
        /// A fresh shape range collects every top-level shape on the page, and the range is
        /// returned through content together with its measured size.
        /// </summary>
        private void BaskiNestDetectSize(Document document, Page page, out ShapeRange content, out double widthMm, out double heightMm)
        {
            content = _corelApplication.CreateShapeRange();
            foreach (Shape shape in page.Shapes)
            {
                content.Add(shape);
            }

            // A page with no shapes throws, and the message carries the page name so the user can
            // see which page failed.
            if (content.Count == 0)
            {
                throw new InvalidOperationException("'" + page.Name + "' sayfasında hiç nesne yok.");
            }

            // Nesnelerin gerçek sınırı (şerit/bant dahil) — sayfa boyutu değil; aksi hâlde
            // baskı oranı ve gerçek film genişliği yanlış olur.
            widthMm = _corelApplication.ConvertUnits(content.SizeWidth, document.Unit, cdrUnit.cdrMillimeter);
            heightMm = _corelApplication.ConvertUnits(content.SizeHeight, document.Unit, cdrUnit.cdrMillimeter);
        }
    }
}
