/*
 * Runs the add-in panel's shape tools and status readouts on the CorelDRAW object model held in
 * `_corelApplication`. Host events call `RefreshSelectionSizeOnUiThread`, which on the UI thread
 * shows the selection's bounding size and the largest nested CutContour outline in millimetres.
 * Button handlers check the document or selection, read user input and change shapes, mostly
 * inside one command group, and report to `ToolsStatusText` or a host message box.
 * `CheckManualUpdateAsync` stores the found update in `_availableUpdate`, and
 * `StartManualUpdateAsync` does nothing until that field is set. `PrepareModernWindow` gives
 * dialogs the panel's colours, font and implicit control styles.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Corel.Interop.VGCore;
namespace VallaBex.Addin
{
    public partial class ControlUI : System.Windows.Controls.UserControl
    {
		/// <summary>
		/// Gives a dialog the panel's look: it attaches the host and modal helpers, sets the light
		/// background, dark text, Segoe UI at 13 and pixel snapping, then copies the implicit
		/// styles. `draftState` is only passed on to `ModalEscapeGuard`.
		/// </summary>
		private void PrepareModernWindow(System.Windows.Window window, Func<string> draftState = null)
		{
			CorelHost.Attach(window);
			ModalEscapeGuard.Attach(window, draftState);
			ModalTextSelectionBehavior.Attach(window);
			window.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 247, 251));
			window.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59));
			window.FontFamily = new FontFamily("Segoe UI");
			window.FontSize = 13;
			window.UseLayoutRounding = true;
			window.SnapsToDevicePixels = true;
			// Implicit styles are keyed by control type, so copying the entry under the same type
			// key restyles matching controls in the window; a type this panel defines no style for
			// keeps the window's default.
			foreach (Type implicitStyleType in new Type[]
			{
			typeof(Button),
			typeof(TextBox),
			typeof(PasswordBox),
			typeof(ComboBox),
			typeof(ComboBoxItem),
			typeof(DatePicker),
			typeof(DataGrid),
			typeof(System.Windows.Controls.Primitives.DataGridColumnHeader),
			typeof(TabControl),
			typeof(TabItem),
			typeof(GroupBox)
			})
			{
				if (this.Resources.Contains(implicitStyleType))
				{
					window.Resources[implicitStyleType] = this.Resources[implicitStyleType];
				}
			}
		}
		
		/// <summary>
		/// Builds "Major.Minor.Build" with the build padded to at least two digits. `Version.Build`
		/// is -1 when the version has no build part, so `Math.Max` turns it into 0. Examples: 1.4.7
		/// gives "1.4.07", 2.0.123 gives "2.0.123", and `new Version(0, 0)` gives "0.0.00".
		/// </summary>
		private static string VersionText(Version v)
		{
			return v.Major.ToString() + "." + v.Minor.ToString() + "." + Math.Max(0, v.Build).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
		}
		/// <summary>
		/// Shows the running version and asks `AutoUpdateService` for a newer one. The link and the
		/// settings button are switched on only when an update is returned. With `promptOnStartup`
		/// set, the user is also offered the update at once.
		/// </summary>
		private async Task CheckManualUpdateAsync(bool promptOnStartup = false)
		{
			// A missing assembly version falls back to 0.0, which is shown as "v0.0.00".
			Version current = typeof(ControlUI).Assembly.GetName().Version ?? new Version(0, 0);
			BrisaRaVersionText.Text = "v" + VersionText(current);
			CurrentVersionText.Text = "v" + VersionText(current);
			AvailableVersionText.Text = "Denetleniyor…";
			// The update button stays disabled if no update is found or the check throws; only the
			// success path below enables it again.
			SettingsUpdateButton.IsEnabled = false;
			try
			{
				_availableUpdate = await AutoUpdateService.CheckForAvailableUpdateAsync();
				if (_availableUpdate == null)
				{
					AvailableVersionText.Text = "Güncel (v" + VersionText(current) + ")";
					return;
				}
				ManualUpdateLink.Text = "Güncelle (v" + _availableUpdate.Version + ")";
				ManualUpdateLink.Visibility = Visibility.Visible;
				AvailableVersionText.Text = "v" + _availableUpdate.Version + " hazır";
				SettingsUpdateButton.IsEnabled = true;
				if (promptOnStartup)
				{
					PromptStartupUpdateAsync(current);
				}
			}
			catch (Exception x)
			{
				// On failure the exception text is shown and `_availableUpdate` keeps whatever it
				// held before the failed call, though the button stays disabled.
				AvailableVersionText.Text = "Denetlenemedi: " + x.Message;
			}
		}
		/// <summary>
		/// The link and the settings button both pass `false`, so the user is always asked to
		/// confirm before the install starts.
		/// </summary>
		private async void ManualUpdateLink_Click(object sender, MouseButtonEventArgs e)
		{
			await StartManualUpdateAsync(false);
		}
		private async void SettingsUpdateButton_Click(object sender, RoutedEventArgs e)
		{
			await StartManualUpdateAsync(false);
		}
		private async void CheckForUpdateButton_Click(object sender, RoutedEventArgs e)
		{
			// The link is hidden first because `CheckManualUpdateAsync` only shows it again when a
			// newer version turns up.
			ManualUpdateLink.Visibility = Visibility.Collapsed;
			await CheckManualUpdateAsync(false);
		}
		/// <summary>
		/// Does nothing when no update was found. Unless `alreadyConfirmed` is set, it asks first;
		/// the dialog defaults to No, and any answer but Yes cancels. The link and button stay
		/// disabled while the service runs and are enabled again only if it throws, so a second
		/// click cannot start a parallel install.
		/// </summary>
		private async Task StartManualUpdateAsync(bool alreadyConfirmed = false)
		{
			if (_availableUpdate == null)
			{
				return;
			}
			if (!alreadyConfirmed && CorelHost.Message("CorelDRAW kapatılacak, " + _availableUpdate.Version + " sürümü yüklenecek ve CorelDRAW yeniden açılacak. Devam etmek istiyor musunuz?", "VallaBex güncellemesi", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
			{
				return;
			}
			ManualUpdateLink.IsHitTestVisible = false;
			SettingsUpdateButton.IsEnabled = false;
			try
			{
				await AutoUpdateService.CloseInstallAndRestartAsync(_availableUpdate);
			}
			catch (Exception x)
			{
				ManualUpdateLink.IsHitTestVisible = true;
				SettingsUpdateButton.IsEnabled = true;
				CorelHost.Message("Güncelleme başlatılamadı: " + x.Message, "VallaBex", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
		}
		/// <summary>
		/// Besides refreshing the size readout, it queues `CheckDtfUndoState` on the dispatcher. If
		/// queuing throws, the error is ignored so the host's event call is not disturbed.
		/// </summary>
		private void Application_SelectionChange()
		{
			RefreshSelectionSizeOnUiThread();
			try { this.Dispatcher.BeginInvoke(new Action(CheckDtfUndoState)); } catch { }
		}

		/// <summary>
		/// Opening, creating and closing documents all change what the readout should show, so each
		/// handler only triggers the refresh.
		/// </summary>
		private void Application_DocumentOpen(Document document, string fileName)
		{
			RefreshSelectionSizeOnUiThread();
		}

		private void Application_DocumentNew(Document document, bool fromTemplate, string template, bool includeGraphics)
		{
			RefreshSelectionSizeOnUiThread();
		}

		private void Application_DocumentClose(Document document)
		{
			RefreshSelectionSizeOnUiThread();
		}

		/// <summary>
		/// The host may raise its events off the UI thread. The refresh runs inline when already on
		/// the dispatcher's thread; otherwise it is queued there, because the labels may only be
		/// touched from that thread.
		/// </summary>
		private void RefreshSelectionSizeOnUiThread()
		{
			if (Dispatcher.CheckAccess())
			{
				RefreshSelectionSize();
			}
			else
			{
				Dispatcher.BeginInvoke(new Action(RefreshSelectionSize));
			}
		}

		/// <summary>
		/// Fills the width and height labels from the selection's combined bounding box, converted
		/// from the document unit to millimetres, then the CutContour labels and the duplicate
		/// fields. No application, no open document, an empty selection or any exception all lead
		/// to the dash placeholders.
		/// </summary>
		private void RefreshSelectionSize()
		{
			try
			{
				if (_corelApplication == null || _corelApplication.Documents.Count == 0)
				{
					ShowNoSelection();
					return;
				}

				var shapeRange = _corelApplication.ActiveSelectionRange;
				if (shapeRange == null || shapeRange.Count == 0)
				{
					ShowNoSelection();
					return;
				}

				// `ActiveSelectionRange.SizeWidth/SizeHeight` are the combined
				// bounding-box dimensions of the selection.
				double width = _corelApplication.ConvertUnits(shapeRange.SizeWidth, _corelApplication.ActiveDocument.Unit, cdrUnit.cdrMillimeter);
				double height = _corelApplication.ConvertUnits(shapeRange.SizeHeight, _corelApplication.ActiveDocument.Unit, cdrUnit.cdrMillimeter);

				WidthValue.Text = FormatMillimeters(width);
				HeightValue.Text = FormatMillimeters(height);
				RefreshCutContourSize(shapeRange);
				// The duplicate-field recalculation runs once for each flag value with "Count", so
				// both sets of fields follow the new selection.
				RecalculateDuplicateFields(true, "Count");
				RecalculateDuplicateFields(false, "Count");
			}
			catch
			{
				ShowNoSelection();
			}
		}

		/// <summary>
		/// Shows at most two decimals, drops trailing zeros and uses the current culture's
		/// separator. For example 12.5 becomes "12.5 mm" under a point culture or "12,5 mm" under a
		/// comma culture, and 10.0 becomes "10 mm".
		/// </summary>
		private static string FormatMillimeters(double value)
		{
			return value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " mm";
		}

		/// <summary>
		/// Dashes mean "nothing to measure". The CutContour labels use "Bulunamadı" instead when a
		/// selection exists but has no CutContour outline.
		/// </summary>
		private void ShowNoSelection()
		{
			WidthValue.Text = "—";
			HeightValue.Text = "—";
			CutContourWidthValue.Text = "—";
			CutContourHeightValue.Text = "—";
		}

		/// <summary>
		/// Walks every selected shape, including group members and PowerClip contents, and keeps
		/// the CutContour-outlined shape with the largest bounding-box area. The start value of -1
		/// lets even a zero-area match win. The winner's width and height are converted to
		/// millimetres.
		/// </summary>
		private void RefreshCutContourSize(ShapeRange selection)
		{
			Shape largest = null;
			double largestArea = -1;
			foreach (Shape shape in selection.Shapes)
			{
				FindLargestCutContour(shape, ref largest, ref largestArea);
			}

			if (largest == null)
			{
				CutContourWidthValue.Text = "Bulunamadı";
				CutContourHeightValue.Text = "Bulunamadı";
				return;
			}

			double width = _corelApplication.ConvertUnits(largest.SizeWidth, _corelApplication.ActiveDocument.Unit, cdrUnit.cdrMillimeter);
			double height = _corelApplication.ConvertUnits(largest.SizeHeight, _corelApplication.ActiveDocument.Unit, cdrUnit.cdrMillimeter);
			CutContourWidthValue.Text = FormatMillimeters(width);
			CutContourHeightValue.Text = FormatMillimeters(height);
		}

		/// <summary>
		/// Depth-first search. A shape counts when it has an outline whose spot colour name, or
		/// else its colour name, trimmed and compared without case, is "CutContour". The strict
		/// `&gt;` keeps the first shape found on a tie: 10×20 visited before 20×10 wins at area
		/// 200. The own-outline, child and PowerClip steps each have their own try, so a shape
		/// lacking one of them still has the others searched.
		/// </summary>
		private static void FindLargestCutContour(Shape shape, ref Shape largest, ref double largestArea)
		{
			if (shape == null)
			{
				return;
			}

			try
			{
				if (shape.Outline.Type != cdrOutlineType.cdrNoOutline)
				{
					var color = shape.Outline.Color;
					string spotColorName = color.SpotColorName;
					if (string.IsNullOrWhiteSpace(spotColorName))
					{
						spotColorName = color.get_Name(false);
					}

					if (string.Equals(spotColorName?.Trim(), "CutContour", StringComparison.OrdinalIgnoreCase))
					{
						var area = Math.Abs(shape.SizeWidth * shape.SizeHeight);
						if (area > largestArea)
						{
							largest = shape;
							largestArea = area;
						}
					}
				}
			}
			catch
			{
			}

			try
			{
				foreach (Shape child in shape.Shapes)
				{
					FindLargestCutContour(child, ref largest, ref largestArea);
				}
			}
			catch
			{
			}

			try
			{
				foreach (Shape child in shape.PowerClip.Shapes)
				{
					FindLargestCutContour(child, ref largest, ref largestArea);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Selects all CutContour shapes on the active page, searching group members and PowerClip
		/// contents. This match reads only the spot colour name, with no outline-type check or
		/// colour-name fallback, so it can differ from the size readout's match. Finding none
		/// raises a warning instead of clearing the selection.
		/// </summary>
		private void ToolSelectCutContour_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				EnsureActiveDocument();
				var result = _corelApplication.CreateShapeRange();
				foreach (Shape shape in _corelApplication.ActivePage.Shapes)
				{
					AddCutContourShapes(shape, result);
				}
				if (result.Count == 0)
				{
					throw new InvalidOperationException("Aktif sayfada CutContour çizgi rengine sahip obje bulunamadı.");
				}
				// The new selection replaces the user's current one.
				result.CreateSelection();
				ToolsStatusText.Text = result.Count + " CutContour objesi seçildi.";
			}
			catch (Exception x)
			{
				CorelHost.Message(x.Message, "CutContour Seç", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		/// <summary>
		/// A group whose outline matches is added along with any matching children, because
		/// recursion continues after the own-outline check.
		/// </summary>
		private static void AddCutContourShapes(Shape shape, ShapeRange result)
		{
			try
			{
				if (string.Equals(shape.Outline.Color.SpotColorName?.Trim(), "CutContour", StringComparison.OrdinalIgnoreCase))
				{
					result.Add(shape);
				}
			}
			catch
			{
			}

			try
			{
				foreach (Shape child in shape.Shapes)
				{
					AddCutContourShapes(child, result);
				}
			}
			catch
			{
			}

			try
			{
				foreach (Shape clipped in shape.PowerClip.Shapes)
				{
					AddCutContourShapes(clipped, result);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// For each shape handed over by `ApplyToColorTargets`, it copies the uniform fill colour
		/// into the outline. Other fill types are skipped and not counted. The count returned by
		/// the helper is added to the status text when it is non-zero.
		/// </summary>
		private void ToolOutlineFromFill_Click(object sender, RoutedEventArgs e)
		{
			RunToolCommand("Çizgi Rengi = Dolgu", selection =>
			{
				int changed = 0;
				int issues = ApplyToColorTargets(selection, shape =>
				{
					try
					{
						if (shape.Fill.Type == cdrFillType.cdrUniformFill)
						{
							// A copy of the fill colour is assigned rather than the fill's own
							// colour object.
							shape.Outline.Color = shape.Fill.UniformColor.GetCopy();
							changed++;
						}
					}
					catch
					{
					}
				});
				ToolsStatusText.Text = changed + " objenin çizgi rengi dolgu rengine eşitlendi." + (issues > 0 ? " Düzenlenemeyen sembol: " + issues + "." : "");
			});
		}

		/// <summary>
		/// The last shape in the selection range is the reference and must be a curve. Only
		/// top-level curves on the active page are tested, so shapes inside groups are never
		/// matched. The reference is skipped by `StaticID`, and a curve whose test throws is left
		/// out. The result replaces the selection without the reference.
		/// </summary>
		private void ToolSelectIntersecting_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				EnsureSelection();
				Shape reference = _corelApplication.ActiveSelectionRange.Shapes.Last;
				if (reference.Type != cdrShapeType.cdrCurveShape)
				{
					throw new InvalidOperationException("Referans olarak son seçilen nesne bir eğri olmalıdır.");
				}
				var matches = _corelApplication.CreateShapeRange();
				foreach (Shape shape in _corelApplication.ActivePage.Shapes)
				{
					if (shape.StaticID == reference.StaticID || shape.Type != cdrShapeType.cdrCurveShape)
					{
						continue;
					}
					try { if (shape.Curve.IntersectsWith(reference.Curve)) matches.Add(shape); } catch { }
				}
				if (matches.Count == 0)
				{
					throw new InvalidOperationException("Referans eğriyle kesişen nesne bulunamadı.");
				}
				matches.CreateSelection();
				ToolsStatusText.Text = matches.Count + " kesişen nesne seçildi.";
			}
			catch (Exception x)
			{
				CorelHost.Message(x.Message, "Kesişenleri Seç", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		/// <summary>
		/// Reads C, M, Y, K increments, parses them before any change is made, then raises each
		/// uniform-fill colour in CMYK space. For example, increments 3,3,3,3 turn a fill of
		/// 10,20,30,40 into 13,23,33,43, each channel passed through `ClampCmyk`.
		/// </summary>
		private void ToolAddCmyk_Click(object sender, RoutedEventArgs e)
		{
			string raw;
			if (!PromptText("CMYK Değeri Ekle", "C, M, Y, K artışlarını girin (tek değer de kullanılabilir)", "3", out raw))
			{
				return;
			}
			int[] delta;
			try { delta = ParseCmyk(raw); } catch (Exception x) { CorelHost.Message(x.Message, "CMYK", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
			RunToolCommand("CMYK Değeri Ekle", selection =>
			{
				int changed = 0;
				int issues = ApplyToColorTargets(selection, shape =>
				{
					try
					{
						// Returning here skips the shape without counting it as changed.
						if (shape.Fill.Type != cdrFillType.cdrUniformFill) return;
						var source = shape.Fill.UniformColor.GetCopy();
						// The fill is converted to CMYK in the document's colour context so the
						// channel arithmetic works on any source model.
						source.ConvertTo(cdrColorType.cdrColorCMYK, _corelApplication.ActiveDocument.ColorContext, _corelApplication.ActiveDocument.ColorContext);
						bool sameAsOutline = false;
						// The outline is compared with the fill before the change, so an outline
						// that matched the old fill is moved to the new one as well. If reading
						// the outline throws, it is treated as not matching and left alone.
						try { sameAsOutline = shape.Outline.Color.CMYKCyan == source.CMYKCyan && shape.Outline.Color.CMYKMagenta == source.CMYKMagenta && shape.Outline.Color.CMYKYellow == source.CMYKYellow && shape.Outline.Color.CMYKBlack == source.CMYKBlack; } catch { }
						var result = _corelApplication.CreateCMYKColor(ClampCmyk(source.CMYKCyan + delta[0]), ClampCmyk(source.CMYKMagenta + delta[1]), ClampCmyk(source.CMYKYellow + delta[2]), ClampCmyk(source.CMYKBlack + delta[3]));
						shape.Fill.ApplyUniformFill(result);
						if (sameAsOutline) shape.Outline.Color = result.GetCopy();
						changed++;
					}
					catch { }
				});
				ToolsStatusText.Text = changed + " nesnenin CMYK değeri güncellendi." + (issues > 0 ? " Düzenlenemeyen sembol: " + issues + "." : "");
			});
		}

		/// <summary>
		/// Lists each selected shape's `StaticID`, one per line, formatted with the invariant
		/// culture so no culture group separators appear.
		/// </summary>
		private void ToolShowShapeId_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				EnsureSelection();
				var ids = new List<string>();
				foreach (Shape shape in _corelApplication.ActiveSelectionRange.Shapes)
				{
					ids.Add(shape.StaticID.ToString(System.Globalization.CultureInfo.InvariantCulture));
				}
				CorelHost.Message(string.Join(Environment.NewLine, ids), "Nesne Kimlikleri", MessageBoxButton.OK, MessageBoxImage.Information);
			}
			catch (Exception x)
			{
				CorelHost.Message(x.Message, "Nesne Kimliği", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		/// <summary>
		/// The scale factor comes from the clicked button's `Tag`, parsed with the invariant
		/// culture. A missing or non-numeric tag does nothing. Each shape is resized on its own
		/// about the document reference point, so a tag of 0.99 turns a 100-unit width into 99. A
		/// factor below 1 picks the "shrink" wording.
		/// </summary>
		private void ToolScale_Click(object sender, RoutedEventArgs e)
		{
			if (!double.TryParse((sender as Button)?.Tag as string, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out double factor))
			{
				return;
			}
			RunToolCommand(factor < 1 ? "%1 Küçült" : "%1 Büyüt", selection =>
			{
				cdrReferencePoint refPoint = _corelApplication.ActiveDocument.ReferencePoint;
				foreach (Shape shape in selection.Shapes)
				{
					SetShapeSizeAtReferencePoint(shape, shape.SizeWidth * factor, shape.SizeHeight * factor, refPoint);
				}
				ToolsStatusText.Text = "Her nesne belge referans noktasına göre " + (factor < 1 ? "%1 küçültüldü." : "%1 büyütüldü.");
			});
		}

		/// <summary>
		/// Gives every selected shape the entered height. Cancel or a value of zero or less stops
		/// early. With the ratio kept, width is scaled by target over old height: 40×20 set to 50
		/// becomes 100×50. A zero-height shape keeps its width. The finally block closes the undo
		/// group and refreshes even if a resize throws.
		/// </summary>
		private void ToolSetHeight_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				EnsureSelection();
				if (!PromptSizeWithLock("Aynı Yükseklik", "Yükseklik (mm)", "50", out double rawHeight, out bool keepRatio) || rawHeight <= 0)
				{
					return;
				}
				var document = _corelApplication.ActiveDocument;
				double target = _corelApplication.ConvertUnits(rawHeight, cdrUnit.cdrMillimeter, document.Unit);
				document.BeginCommandGroup("Aynı Yüksekliğe Ayarla");
				try
				{
					foreach (Shape item in _corelApplication.ActiveSelectionRange.Shapes)
					{
						item.SetSize(keepRatio && item.SizeHeight > 0 ? item.SizeWidth * target / item.SizeHeight : item.SizeWidth, target);
					}
				}
				finally { document.EndCommandGroup(); _corelApplication.Refresh(); }
				ToolsStatusText.Text = "Seçili objeler " + rawHeight.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + " mm yüksekliğe ayarlandı" + (keepRatio ? " (en orantılı)." : " (en sabit).");
			}
			catch (Exception x)
			{
				CorelHost.Message(x.Message, "Aynı Yükseklik", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		/// <summary>
		/// Mirror of the height tool. With the ratio kept, 40×20 set to width 50 becomes 50×25, and
		/// a zero-width shape keeps its height. All resizes sit in one undo step.
		/// </summary>
		private void ToolSetWidth_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				EnsureSelection();
				if (!PromptSizeWithLock("Aynı Genişlik", "Genişlik (mm)", "50", out double rawWidth, out bool keepRatio) || rawWidth <= 0)
				{
					return;
				}
				var document = _corelApplication.ActiveDocument;
				double target = _corelApplication.ConvertUnits(rawWidth, cdrUnit.cdrMillimeter, document.Unit);
				document.BeginCommandGroup("Aynı Genişliğe Ayarla");
				try
				{
					foreach (Shape item in _corelApplication.ActiveSelectionRange.Shapes)
					{
						item.SetSize(target, keepRatio && item.SizeWidth > 0 ? item.SizeHeight * target / item.SizeWidth : item.SizeHeight);
					}
				}
				finally { document.EndCommandGroup(); _corelApplication.Refresh(); }
				ToolsStatusText.Text = "Seçili objeler " + rawWidth.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + " mm genişliğe ayarlandı" + (keepRatio ? " (boy orantılı)." : " (boy sabit).");
			}
			catch (Exception x)
			{
				CorelHost.Message(x.Message, "Aynı Genişlik", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		/// <summary>
		/// Draws an unfilled CutContour rectangle around each selected shape's bounding box, grown
		/// by the margin on every side. A margin of 0 is allowed. For example, a 40×20 shape at
		/// left 10, bottom 10 with margin 5 gets a 50×30 frame at 5,5. Several frames are grouped
		/// before being selected.
		/// </summary>
		private void ToolDrawFrame_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				EnsureSelection();
				if (!PromptNumber("Çevresine Çerçeve Çiz", "Kenar boşluğu (mm)", "5", out double rawMargin) || rawMargin < 0)
				{
					return;
				}
				var document = _corelApplication.ActiveDocument;
				double margin = _corelApplication.ConvertUnits(rawMargin, cdrUnit.cdrMillimeter, document.Unit);
				EnsureProductionPalettesLoaded();
				var cutContour = FindPaletteColor("CutContour");
				if (cutContour == null) throw new InvalidOperationException("Roland VersaWorks paletinde CutContour rengi bulunamadı.");
				var sources = new List<Shape>();
				// The selection is copied to a list first, so the loop works on the shapes chosen
				// at the start while new frames are being created.
				foreach (Shape item in _corelApplication.ActiveSelectionRange.Shapes) sources.Add(item);
				var created = _corelApplication.CreateShapeRange();
				document.BeginCommandGroup("Çevresine Çerçeve Çiz");
				try
				{
					foreach (Shape item in sources)
					{
						var frame = document.ActiveLayer.CreateRectangle2(item.LeftX - margin, item.BottomY - margin, item.SizeWidth + margin * 2.0, item.SizeHeight + margin * 2.0, 0, 0, 0, 0);
						frame.Fill.ApplyNoFill();
						frame.Outline.Color = cutContour;
						created.Add(frame);
					}
					if (created.Count > 1) created.Group().CreateSelection(); else created.CreateSelection();
				}
				finally { document.EndCommandGroup(); _corelApplication.Refresh(); }
				ToolsStatusText.Text = sources.Count + " objenin çevresine çerçeve çizildi.";
			}
			catch (Exception x)
			{
				CorelHost.Message(x.Message, "Çerçeve Çiz", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		/// <summary>
		/// Builds one outside contour step at the margin around each selected shape. The contour is
		/// separated from the source, its fill removed, its outline set to CutContour and it is
		/// re-centred on the source. The margin must be above zero. A non-uniform fill uses CMYK
		/// 0,0,0,0 as the contour colour argument.
		/// </summary>
		private void ToolDrawContour_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				EnsureSelection();
				if (!PromptNumber("Kontur Çiz", "Kenar boşluğu (mm)", "50", out double rawMargin) || rawMargin <= 0)
				{
					return;
				}
				EnsureProductionPalettesLoaded();
				var cutContour = FindPaletteColor("CutContour");
				if (cutContour == null) throw new InvalidOperationException("CutContour spot rengi bulunamadı.");
				var document = _corelApplication.ActiveDocument;
				double margin = _corelApplication.ConvertUnits(rawMargin, cdrUnit.cdrMillimeter, document.Unit);
				var sources = new List<Shape>();
				foreach (Shape item in _corelApplication.ActiveSelectionRange.Shapes) sources.Add(item);
				var created = _corelApplication.CreateShapeRange();
				document.BeginCommandGroup("Kontur Çiz");
				try
				{
					foreach (Shape item in sources)
					{
						var referenceColor = item.Fill.Type == cdrFillType.cdrUniformFill ? item.Fill.UniformColor.GetCopy() : _corelApplication.CreateCMYKColor(0,0,0,0);
						var contour = item.CreateContour(cdrContourDirection.cdrContourOutside, margin, 1, cdrFountainFillBlendType.cdrDirectFountainFillBlend, referenceColor, referenceColor, referenceColor, 0, 0, cdrContourEndCapType.cdrContourRoundCap, cdrContourCornerType.cdrContourCornerRound, 15.0).Separate().Shapes.First;
						contour.Fill.ApplyNoFill();
						contour.Outline.Color = cutContour;
						contour.CenterX = item.CenterX;
						contour.CenterY = item.CenterY;
						created.Add(contour);
					}
					if (created.Count > 1) created.Group().CreateSelection(); else created.CreateSelection();
				}
				finally { document.EndCommandGroup(); _corelApplication.Refresh(); }
				ToolsStatusText.Text = created.Count + " CutContour konturu oluşturuldu.";
			}
			catch (Exception x)
			{
				CorelHost.Message(x.Message, "Kontur Çiz", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		/// <summary>
		/// On every page it adds an unfilled CutContour rectangle the size of the page and groups
		/// everything on that page. It then moves the groups onto page 1's active layer in a grid.
		/// Columns below 1 cancel, fractions are cut off, and any spacing value is taken, including
		/// negative.
		/// </summary>
		private void ToolArrangePagesMatrix_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				EnsureActiveDocument();
				if (!PromptNumber("Sayfaları Matris Diz", "Yatay sütun adedi", "6", out double rawColumns) || rawColumns < 1)
				{
					return;
				}
				if (!PromptNumber("Sayfaları Matris Diz", "Objeler arası boşluk (mm)", "0", out double rawSpacing))
				{
					return;
				}
				int columns = Math.Max(1, (int)rawColumns);
				var document = _corelApplication.ActiveDocument;
				double spacing = _corelApplication.ConvertUnits(rawSpacing, cdrUnit.cdrMillimeter, document.Unit);
				EnsureProductionPalettesLoaded();
				var cutContour = FindPaletteColor("CutContour");
				if (cutContour == null) throw new InvalidOperationException("CutContour spot rengi bulunamadı.");
				var groups = new List<Shape>();
				document.BeginCommandGroup("Sayfaları Matris Diz");
				try
				{
					foreach (Corel.Interop.VGCore.Page page in document.Pages)
					{
						page.Activate();
						var pageRect = page.ActiveLayer.CreateRectangle2(page.LeftX, page.BottomY, page.SizeWidth, page.SizeHeight, 0, 0, 0, 0);
						pageRect.Fill.ApplyNoFill();
						pageRect.Outline.Color = cutContour;
						var content = page.Shapes.All();
						// The new page rectangle is among the page's shapes, so it joins that
						// page's group.
						if (content.Count > 0) groups.Add(content.Group());
					}
					// `Pages` is 1-based, so index 1 is the first page. Its own group is placed
					// first in the grid.
					var target = document.Pages[1];
					target.Activate();
					double startX = target.LeftX;
					double topY = target.TopY;
					for (int i = 0; i < groups.Count; i++)
					{
						var shape = groups[i];
						shape.MoveToLayer(target.ActiveLayer);
						// Grid slot comes from the group's index: with 6 columns, index 7 goes to
						// column 1, row 1. Offsets use each group's own size, so the grid lines up
						// only when groups share a size.
						int column = i % columns;
						int row = i / columns;
						shape.SetPositionEx(cdrReferencePoint.cdrTopLeft, startX + column * (shape.SizeWidth + spacing), topY - row * (shape.SizeHeight + spacing));
					}
				}
				finally { document.EndCommandGroup(); _corelApplication.Refresh(); }
				ToolsStatusText.Text = groups.Count + " sayfa 1. sayfada matris şeklinde dizildi.";
			}
			catch (Exception x)
			{
				CorelHost.Message(x.Message, "Sayfaları Matris Diz", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		/// <summary>
		/// Measures area and line length on zero-offset duplicates of each selected shape. A
		/// shape's depth is the number of larger measured shapes that contain its sample point. The
		/// finally block deletes every duplicate even if measuring or the message box throws.
		/// </summary>
		private void ToolShowArea_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				EnsureSelection();
				var measurements = new List<TemporaryMeasurement>();
				try
				{
					int index = 0;
					foreach (Shape selected in _corelApplication.ActiveSelectionRange.Shapes)
					{
						var copy = selected.Duplicate(0, 0);
						var item = new TemporaryMeasurement { Index = ++index, Copy = copy, Name = GetShapeDisplayName(selected) };
						MeasureTemporaryShape(copy, item);
						measurements.Add(item);
					}
					double gross = 0, net = 0, length = 0;
					var parts = new System.Text.StringBuilder();
					foreach (var item in measurements)
					{
						int depth = 0;
						foreach (var other in measurements)
						{
							if (!ReferenceEquals(item, other) && other.Area > item.Area && ContainsPoint(other, item.SampleX, item.SampleY)) depth++;
						}
						item.Depth = depth;
						gross += item.Area;
						length += item.Length;
						// Even depths add area and odd depths subtract it, so holes count against
						// their outline. For example, an outer 100 mm² with a 40 mm² shape inside
						// gives gross 140 and net 60.
						net += (depth % 2 == 0 ? 1 : -1) * item.Area;
						parts.AppendLine(item.Index + ". " + item.Name + " — Alan: " + ToSquareMillimeters(item.Area).ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " mm², çizgi: " + ToMillimeters(item.Length).ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " mm" + (depth > 0 ? " (içte)" : string.Empty));
					}
					parts.AppendLine();
					parts.AppendLine("Brüt alan: " + ToSquareMillimeters(gross).ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " mm²");
					// The absolute value keeps net area positive, and dividing mm² by 100 gives
					// cm².
					parts.AppendLine("Net alan: " + ToSquareMillimeters(Math.Abs(net)).ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " mm² (" + (ToSquareMillimeters(Math.Abs(net)) / 100.0).ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " cm²)");
					parts.AppendLine("Toplam çizgi uzunluğu: " + ToMillimeters(length).ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " mm");
					CorelHost.Message(parts.ToString(), "Seçimin Alanı ve Çizgi Uzunluğu", MessageBoxButton.OK, MessageBoxImage.Information);
				}
				finally
				{
					foreach (var item in measurements)
					{
						try { item.Copy.Delete(); } catch { }
					}
					_corelApplication.Refresh();
				}
			}
			catch (Exception x)
			{
				CorelHost.Message(x.Message, "Alan", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}
    }
}
