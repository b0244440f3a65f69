/*
 * Drives a nesting workflow in the host drawing application. The user picks parts and one
 * container from the current selection, in either order, and the two picks exclude each other by
 * static id. A run reads the settings, samples every outline into millimetre point rings and hands
 * them to ShapeNestEngine on a worker task. It then duplicates, rotates and moves the parts onto
 * the returned placements inside one undo group. Each run is kept as a numbered attempt whose
 * group can later be reselected, kept or deleted. The same class also keeps a lazily loaded file
 * of product ids that count as customizable per order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;

namespace VallaBex.Addin
{
    public partial class ControlUI : UserControl
    {
        /// <summary>
        /// Rebuilds the parts list from the whole current selection and skips the shape that is
        /// already the container. The list is replaced, not appended to, so each press starts a
        /// fresh set of parts.
        /// </summary>
        private void NestPickParts_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EnsureSelection();
                var parts = new List<NestCandidate>();
                int index = 0;
                foreach (Corel.Interop.VGCore.Shape shape in _corelApplication.ActiveSelectionRange.Shapes)
                {
                    // The pre-increment numbers labels from 1, so the first part reads "1. …"; the
                    // container uses index 0.
                    var candidate = DescribeNestShape(shape, ++index);
                    // Matching is by static id, not by object reference, because each pass over
                    // the selection can yield new interop wrappers for the same shape.
                    if (_nestContainer != null && candidate.StaticId == _nestContainer.StaticId)
                    {
                        continue;
                    }
                    parts.Add(candidate);
                }
                if (parts.Count == 0)
                {
                    throw new InvalidOperationException("Parça olarak en az bir nesne seçin (kapsayıcı dışında).");
                }
                // The list is assigned only after the empty check, so a failed pick leaves the
                // previous parts in place.
                _nestParts = parts;
                NestPartsText.Text = "Parçalar: " + parts.Count + " nesne ("
                    + parts.Count(p => p.HasCut) + " kesim çizgili)";
                // The hint depends on whether a container is already set, so the user is told
                // which step is left.
                UpdateNestReadyState(parts.Count + " parça alındı."
                    + (_nestContainer == null
                        ? " Şimdi kapsayıcıyı tek seçip \"Kapsayıcıyı Seç\"e basın."
                        : " Yerleştir'e basabilirsiniz."));
            }
            catch (Exception ex)
            {
                // Errors go to a message box and are not rethrown, so a failed pick changes no
                // stored state.
                CorelHost.Message(ex.Message, "İç Objeleri Seç", MessageBoxButton.OK,
                    MessageBoxImage.Asterisk, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// Takes exactly one selected shape as the container and then removes that shape from the
        /// parts list if it was picked there too.
        /// </summary>
        private void NestPickContainer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EnsureSelection();
                if (_corelApplication.ActiveSelectionRange.Count != 1)
                {
                    throw new InvalidOperationException("Kapsayıcı olarak yalnızca bir nesne seçin.");
                }
                // Interop shape collections are one-based, so Shapes[1] is the single selected
                // shape. Index 0 gives the label the prefix "0. ".
                NestCandidate container = DescribeNestShape(_corelApplication.ActiveSelectionRange.Shapes[1], 0);
                _nestContainer = container;
                // Parçalar kapsayıcıyı atladığı gibi, kapsayıcı da parça listesinden çıkar.
                if (_nestParts.RemoveAll(p => p.StaticId == container.StaticId) > 0)
                {
                    // The parts caption is rewritten only when something was removed, so its
                    // counts stay in step with _nestParts.
                    NestPartsText.Text = "Parçalar: " + _nestParts.Count + " nesne ("
                        + _nestParts.Count(p => p.HasCut) + " kesim çizgili)";
                }
                // Container size is shown through F2, using the millimetre sizes already measured
                // in DescribeNestShape.
                NestContainerText.Text = "Kapsayıcı: " + container.Label + " (" + F2(container.WidthMm)
                    + " x " + F2(container.HeightMm) + " mm)";
                UpdateNestReadyState("Kapsayıcı alındı."
                    + (_nestParts.Count == 0
                        ? " Şimdi parçaları seçip \"İç Objeleri Seç\"e basın."
                        : " Yerleştir'e basabilirsiniz."));
            }
            catch (Exception ex)
            {
                CorelHost.Message(ex.Message, "Kapsayıcıyı Seç", MessageBoxButton.OK,
                    MessageBoxImage.Asterisk, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// Settings file under the add-in data folder; SaveNestSettings creates the folder before
        /// writing.
        /// </summary>
        private string NestSettingsPath => Path.Combine(_dataDirectory, "nest-settings.json");

        /// <summary>
        /// The debug dump is overwritten on every run, so only the latest run is kept.
        /// </summary>
        private string NestDebugPath => Path.Combine(_dataDirectory, "nest-debug.json");

        /// <summary>
        /// Parses and validates each text box in initializer order. The first invalid field throws
        /// InvalidOperationException with its own message, which NestRun_Click shows to the user.
        /// </summary>
        private NestUiSettings ReadNestSettingsFromUi()
        {
            double Read(TextBox box, string message, Func<double, bool> valid)
            {
                // TryDouble does the parsing; the lambda then checks the range for that field.
                double value;
                if (!TryDouble(box.Text, out value) || !valid(value))
                {
                    throw new InvalidOperationException(message);
                }
                return value;
            }
            // SelectedIndex is -1 when nothing is chosen. Such a value, or one past the
            // NestCellSizes table, falls back to index 1.
            int cell = NestCellSelector.SelectedIndex;
            // Quantity must be a whole number of at least 1, so "2.5" fails. Mode is clamped only
            // from below, and any value other than 1 means the non-fill mode.
            return new NestUiSettings
            {
                Margin = Read(NestMarginText, "Kenar payı (mm) negatif olmayan bir sayı olmalı.", v => v >= 0),
                Spacing = Read(NestSpacingText, "Parça aralığı (mm) negatif olmayan bir sayı olmalı.", v => v >= 0),
                Step = Read(NestStepText, "Döndürme adımı (°) sıfırdan büyük olmalı.", v => v > 0),
                Quantity = Read(NestQuantityText, "Adet en az 1 olan bir tamsayı olmalı.", v => v >= 1 && v == Math.Floor(v)),
                Seconds = Read(NestTimeText, "Süre (sn) sıfırdan büyük olmalı.", v => v > 0),
                Cell = cell >= 0 && cell < NestCellSizes.Length ? cell : 1,
                Mode = Math.Max(0, NestModeSelector.SelectedIndex),
                AllowInside = NestAllowInsideCheck.IsChecked == true
            };
        }

        /// <summary>
        /// Write failures are logged and swallowed, so a run goes on even when the settings cannot
        /// be stored.
        /// </summary>
        private void SaveNestSettings(NestUiSettings settings)
        {
            try
            {
                Directory.CreateDirectory(_dataDirectory);
                File.WriteAllText(NestSettingsPath, new JavaScriptSerializer().Serialize(settings));
            }
            catch (Exception error)
            {
                LogSaveFailure("nest-settings", error);
            }
        }

        /// <summary>
        /// Fills the nest controls from the saved JSON, or from the NestUiSettings defaults when
        /// the file is missing, unreadable or deserializes to null.
        /// </summary>
        private void LoadNestSettings()
        {
            // Returns early while the controls are not yet created.
            if (NestStepText == null)
            {
                return;
            }
            var saved = new NestUiSettings();
            try
            {
                if (File.Exists(NestSettingsPath))
                {
                    // The ?? keeps the defaults when the file holds a JSON null.
                    saved = new JavaScriptSerializer().Deserialize<NestUiSettings>(File.ReadAllText(NestSettingsPath)) ?? saved;
                }
            }
            catch
            {
            }
            // Numbers are shown through F2, and Quantity is stored as a double, so it goes through
            // the same formatting.
            NestStepText.Text = F2(saved.Step);
            NestSpacingText.Text = F2(saved.Spacing);
            NestMarginText.Text = F2(saved.Margin);
            // Clamping keeps an out-of-range saved index from throwing or leaving the selector
            // empty. The mode is limited to 0 or 1.
            NestCellSelector.SelectedIndex = Math.Max(0, Math.Min(NestCellSizes.Length - 1, saved.Cell));
            NestModeSelector.SelectedIndex = Math.Max(0, Math.Min(1, saved.Mode));
            NestQuantityText.Text = F2(saved.Quantity);
            NestTimeText.Text = F2(saved.Seconds);
            NestAllowInsideCheck.IsChecked = saved.AllowInside;
            // The ready state and hint are refreshed once the controls hold the loaded values.
            UpdateNestReadyState("Önce kapsayıcıyı, sonra parçaları seçin.");
        }

        // Döndürme açıları: 0, adım, 2·adım, … < 360° (DTF dönüşleriyle aynı kural).
        private static double[] NestAngles(double step)
        {
            // 0 is always included. A step outside (0, 360) yields only {0}. For step 90 the
            // result is 0, 90, 180, 270. For step 7 it is 0, 7, …, 357, which is 52 angles. The
            // 1e-6 margin keeps float accumulation from adding a near-360 angle, and rounding to 4
            // decimals trims the drift from repeated addition.
            var angles = new List<double> { 0d };
            if (step > 0 && step < 360d)
            {
                for (double a = step; a < 360d - 1e-6; a += step)
                {
                    angles.Add(Math.Round(a, 4));
                }
            }
            return angles.ToArray();
        }

        private void UpdateNestReadyState(string status)
        {
            // The run button is enabled only with a container, at least one part and no run in
            // progress.
            NestRunButton.IsEnabled = _nestContainer != null && _nestParts.Count > 0 && !_nestRunning;
            NestStatusText.Text = status;
        }

        /// <summary>
        /// An async void click handler. Everything before the await runs synchronously on the UI
        /// thread, including validation, geometry sampling and settings. Only ShapeNestEngine.Nest
        /// runs on a worker task. After the await the copies are made back on the UI thread.
        /// </summary>
        private async void NestRun_Click(object sender, RoutedEventArgs e)
        {
            // Guard against a second run starting while a previous one is still awaiting the
            // engine.
            if (_nestRunning)
            {
                return;
            }
            // The dump collects settings, sampled geometry and placements. The finally block
            // writes it whether the run succeeds or fails. "s" is the sortable date-time pattern.
            var dump = new NestDebugDump { When = DateTime.Now.ToString("s") };
            var stopwatch = Stopwatch.StartNew();
            try
            {
            if (_nestContainer == null || _nestParts.Count == 0)
            {
                throw new InvalidOperationException("Önce kapsayıcıyı, sonra parçaları seçin.");
            }
            // Bir seçim eskidiyse, Corel'de silinmiş bir nesneyi okumaya çalışmak yerine açık
            // bir uyarı üret.
            foreach (var selected in _nestParts.Concat(new[] { _nestContainer }))
            {
                // The property is read only to make a deleted shape throw here, so the user gets a
                // clear message instead of a failure deep in the sampling.
                try { _ = selected.Shape.SizeWidth; }
                catch { throw new InvalidOperationException("Seçilen nesnelerden biri artık yok. Kapsayıcı ve parçaları yeniden seçin."); }
            }

            // Invalid input throws before anything is saved, so only settings that pass validation
            // are persisted.
            NestUiSettings ui = ReadNestSettingsFromUi();
            SaveNestSettings(ui);
            dump.Settings = ui;

            // Seçilen boyutun üstünü doldururuz (ama dev işlerde bunu 2000 hücreye sınırlarız).
            double cellMm = NestCellSizes[ui.Cell];
            // The cell grows with the container so the grid stays near 2000 cells along its long
            // side. A 3000 mm container gives 1.5 mm, which replaces any smaller chosen cell.
            double containerLongSide = Math.Max(_nestContainer.WidthMm, _nestContainer.HeightMm);
            double cellUsed = Math.Max(cellMm, containerLongSide / 2000.0);
            if (cellUsed > cellMm)
            {
                // Example: a 2601 mm side gives 1.3005 mm, and ceil(26.01) / 20 = 1.35 mm. A 2600
                // mm side gives exactly 1.3 mm.
                cellUsed = Math.Ceiling(cellUsed * 20.0) / 20.0; // 0,05 mm'nin katlarına yuvarla
            }
            dump.CellUsed = cellUsed;

            // The document is captured now so that the command group below is opened and closed on
            // the document that was active when the run began.
            Corel.Interop.VGCore.Document document = _corelApplication.ActiveDocument;

            NestStatusText.Text = "Geometri okunuyor…";
            Action<int, int> onProgress = null; // set below once the status line exists
            NestDebugShape containerInfo;
            // Container and parts are sampled with the same cell size, so their point densities
            // match the grid the engine uses.
            List<NestRegion> containerRegions = ExtractNestRegions(_nestContainer, cellUsed, out containerInfo);
            dump.Container = containerInfo;
            if (containerRegions.Count == 0)
            {
                throw new InvalidOperationException("Kapsayıcının geometrisi okunamadı.");
            }

            var parts = new List<NestPart>();
            var partCandidates = new List<NestCandidate>();
            // Parts whose geometry reads as empty are skipped but still appear in the dump.
            // Skipped parts would shift indexes, so parts and partCandidates are filled together
            // and stay parallel.
            foreach (NestCandidate candidate in _nestParts)
            {
                NestDebugShape partInfo;
                List<NestRegion> regions = ExtractNestRegions(candidate, cellUsed, out partInfo);
                dump.Parts.Add(partInfo);
                if (regions.Count == 0)
                {
                    continue;
                }
                // Every part gets the same quantity, cast from a double that validation already
                // confirmed is a whole number.
                var part = new NestPart { Label = candidate.Label, Quantity = (int)ui.Quantity };
                part.Regions.AddRange(regions);
                parts.Add(part);
                partCandidates.Add(candidate);
            }
            if (parts.Count == 0)
            {
                throw new InvalidOperationException("Parça geometrisi okunamadı.");
            }

            double[] angles = NestAngles(ui.Step);
            dump.Angles = angles.Length;
            // Each run is seeded with its attempt number, so pressing again tries a different layout.
            int attemptNumber = ++_nestAttemptCounter;
            // TimeBudgetMs is the seconds field × 1000, so 2.5 s gives 2500 ms. Mode 1 turns on
            // filling to capacity.
            var settings = new NestSettings
            {
                CellMm = cellUsed,
                SpacingMm = ui.Spacing,
                MarginMm = ui.Margin,
                RotationsDeg = angles,
                AllowInside = ui.AllowInside,
                FillToCapacity = ui.Mode == 1,
                TimeBudgetMs = (int)(ui.Seconds * 1000.0),
                Seed = attemptNumber
            };
            // The flag is set just before the await. The progress lambda checks it, so updates
            // dispatched late cannot overwrite the final summary once the finally block clears it.
            _nestRunning = true;
            NestRunButton.IsEnabled = false;
            string runHeader = "Yerleştiriliyor… (hücre " + cellUsed.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)
                + " mm, " + angles.Length + " açı, en çok " + ui.Seconds.ToString("0") + " sn)";
            NestStatusText.Text = runHeader;
            // The engine calls this from its worker thread. BeginInvoke queues the text change to
            // the UI thread without blocking the engine.
            onProgress = (placed, total) => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_nestRunning)
                {
                    NestStatusText.Text = runHeader + "  " + placed + "/" + total;
                }
            }));

            // The continuation resumes on the WPF dispatcher, so the COM calls that follow run on
            // the UI thread.
            NestResult result = await Task.Run(() =>
                ShapeNestEngine.Nest(containerRegions, parts, settings, null, onProgress));

            NestStatusText.Text = "Kopyalar yerleştiriliyor…";
            // The range gathers every copy so they can be grouped into one attempt afterwards.
            var group = _corelApplication.CreateShapeRange();
            // All duplications become one undo step. The finally block closes the group even if a
            // copy fails halfway.
            document.BeginCommandGroup("Yuvalama");
            try
            {
                foreach (NestPlacement placement in result.Placements)
                {
                    // PartIndex refers to the filtered parts list, which partCandidates mirrors
                    // one for one.
                    NestCandidate candidate = partCandidates[placement.PartIndex];
                    // Duplicating with zero offset copies the shape in place and leaves the
                    // original where it was.
                    Corel.Interop.VGCore.Shape copy = candidate.Shape.Duplicate(0, 0);
                    if (Math.Abs(placement.AngleDeg) > 1e-9)
                    {
                        // Rotate about the part's CENTER so the rotated copy lands exactly over
                        // its sample box — a bottom-left rotation pivot would flip the part away
                        // from where it was evaluated.
                        copy.RotateEx(placement.AngleDeg,
                            FromMillimeters(placement.CenterX),
                            FromMillimeters(placement.CenterY));
                    }
                    // The move comes after the rotation, so the delta the engine returns applies
                    // to the already-rotated copy.
                    copy.Move(FromMillimeters(placement.DeltaX), FromMillimeters(placement.DeltaY));
                    group.Add(copy);
                    // Each row stores part index, angle, the engine's box corner and the copy's
                    // real corner in mm, so the log shows any gap between planned and actual
                    // placement.
                    dump.Placements.Add(new[]
                    {
                        (double)placement.PartIndex, placement.AngleDeg,
                        Math.Round(placement.BoxMinX, 2), Math.Round(placement.BoxMinY, 2),
                        Math.Round(ToMillimeters(copy.LeftX), 2), Math.Round(ToMillimeters(copy.BottomY), 2)
                    });
                }
                // Keep the copies selected as one group for a quick move/resize, and log one
                // numbered candidate so "Bunu Tut" can pick the best layout later.
                Corel.Interop.VGCore.Shape attemptGroup = null;
                // Two or more copies are grouped. A single copy serves as the attempt shape
                // itself. With no placements no attempt is recorded.
                if (group.Count > 1)
                {
                    attemptGroup = group.Group();
                    attemptGroup.CreateSelection();
                }
                else if (group.Count == 1)
                {
                    attemptGroup = group.Shapes[1];
                    group.CreateSelection();
                }
                if (attemptGroup != null)
                {
                    // A failure to set the name is ignored, because the attempt is later found by
                    // static id, not by name.
                    try { attemptGroup.Name = "Yuvalama #" + attemptNumber; } catch { }
                    // Unplaced maps part index to the count of copies that did not fit. The sum is
                    // the total left over.
                    int unplaced = result.Unplaced.Values.Sum();
                    var attempt = new NestAttempt
                    {
                        Number = attemptNumber,
                        GroupStaticId = SafeStaticId(attemptGroup),
                        Placed = result.Placements.Count,
                        Unplaced = unplaced,
                        Runs = result.Runs,
                        UsedPercent = Math.Round(result.UsedFraction * 100.0, 1),
                        Seconds = ui.Seconds,
                        Label = "#" + attemptNumber + "  " + result.Placements.Count + " parça"
                            + (unplaced > 0 ? " (" + unplaced + " sığmadı)" : "")
                            + "  •  %" + Math.Round(result.UsedFraction * 100.0, 1)
                                .ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " doluluk"
                            + "  •  " + result.Runs + " geçiş"
                    };
                    // The new attempt is appended and made the selected item in the list.
                    _nestAttempts.Add(attempt);
                    RefreshNestAttemptList(attempt);
                }
            }
            finally
            {
                document.EndCommandGroup();
                _corelApplication.Refresh();
            }

            int notPlaced = result.Unplaced.Values.Sum();
            dump.Placed = result.Placements.Count;
            dump.Unplaced = notPlaced;
            dump.Runs = result.Runs;
            dump.UsedPercent = Math.Round(result.UsedFraction * 100.0, 1);
            // Counts every sampled part, plus the container, whose outline had to be rescaled to
            // its real bounds.
            int corrected = dump.Parts.Count(p => p.Corrected) + (containerInfo.Corrected ? 1 : 0);
            string summary = result.Placements.Count + " parça yerleşti, kapsayıcının %"
                + (result.UsedFraction * 100.0).ToString("0", System.Globalization.CultureInfo.CurrentCulture)
                + "'i kullanıldı (" + result.Runs + " deneme, " + angles.Length + " açı).";
            if (notPlaced > 0)
            {
                summary += " Sığmayan " + notPlaced + " adet: "
                    + string.Join("; ", result.Unplaced.Select(kv =>
                        parts[kv.Key].Label + " ×" + kv.Value));
            }
            if (corrected > 0)
            {
                summary += " (" + corrected + " nesnenin örneklenen geometrisi gerçek kutuya göre düzeltildi.)";
            }
            summary += " Kopyalar kapsayıcının üstünde ve seçili; orijinaller yerinde.";
            // The hint about retrying and keeping the best layout appears only once there are two
            // or more attempts.
            if (_nestAttempts.Count > 1)
            {
                summary += " Yerleştir'e yeniden basınca farklı bir diziliş denenir; listeden en iyisini seçip \"Bunu Tut\" ile diğerlerini silebilirsiniz.";
            }
            NestStatusText.Text = summary;
            }
            catch (Exception ex)
            {
                // Any failure, including invalid settings or stale shapes, ends up here as both
                // status text and a warning box.
                NestStatusText.Text = "Yerleştirme yapılamadı: " + ex.Message;
                CorelHost.Message(ex.Message, "Yuvalama", MessageBoxButton.OK,
                    MessageBoxImage.Warning, MessageBoxResult.None);
            }
            finally
            {
                // The flag is cleared first so queued progress updates stop. The button state
                // repeats the UpdateNestReadyState rule without the running check.
                _nestRunning = false;
                NestRunButton.IsEnabled = _nestContainer != null && _nestParts.Count > 0;
                dump.ElapsedMs = stopwatch.ElapsedMilliseconds;
                try
                {
                    Directory.CreateDirectory(_dataDirectory);
                    // MaxJsonLength is raised because the serializer's default limit would reject
                    // a large dump. Write failures are ignored.
                    var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    File.WriteAllText(NestDebugPath, serializer.Serialize(dump));
                }
                catch
                {
                }
            }
        }

        /// <summary>mm → unit of the active document.</summary>
        private double FromMillimeters(double mm)
        {
            // Uses the active document's unit at call time, so results follow whatever unit that
            // document is set to.
            return _corelApplication.ConvertUnits(mm,
                Corel.Interop.VGCore.cdrUnit.cdrMillimeter,
                _corelApplication.ActiveDocument.Unit);
        }

        /// <summary>
        /// Rebinds the attempt list and selects the given attempt, or the last one when null. The
        /// flag stops the selection handler from selecting shapes in the document during the
        /// rebind.
        /// </summary>
        private void RefreshNestAttemptList(NestAttempt select)
        {
            if (NestAttemptSelector == null)
            {
                return;
            }
            _updatingNestAttempts = true;
            try
            {
                // ItemsSource is cleared and given a new copy, so the combo box rebuilds even when
                // the list object itself is unchanged.
                NestAttemptSelector.ItemsSource = null;
                NestAttemptSelector.ItemsSource = _nestAttempts.ToList();
                NestAttemptSelector.SelectedItem = select ?? _nestAttempts.LastOrDefault();
                // The panel is shown only while at least one attempt exists.
                NestAttemptPanel.Visibility = _nestAttempts.Count > 0
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            finally
            {
                _updatingNestAttempts = false;
            }
        }

        /// <summary>Finds an attempt's layout group by static id — active layer first (where the
        /// group is created), then every layer of every page in case it was moved.</summary>
        private Corel.Interop.VGCore.Shape FindNestAttemptShape(NestAttempt attempt)
        {
            // Returns null when there is no attempt or no open document. Only shapes listed
            // directly on each layer are compared, so a group nested inside another group is not
            // found. Any interop exception also yields null.
            if (attempt == null || _corelApplication == null || _corelApplication.Documents.Count == 0)
            {
                return null;
            }
            try
            {
                foreach (Corel.Interop.VGCore.Shape shape in _corelApplication.ActiveDocument.ActiveLayer.Shapes)
                {
                    if (SafeStaticId(shape) == attempt.GroupStaticId)
                    {
                        return shape;
                    }
                }
                foreach (Corel.Interop.VGCore.Page page in _corelApplication.ActiveDocument.Pages)
                {
                    foreach (Corel.Interop.VGCore.Layer layer in page.Layers)
                    {
                        foreach (Corel.Interop.VGCore.Shape shape in layer.Shapes)
                        {
                            if (SafeStaticId(shape) == attempt.GroupStaticId)
                            {
                                return shape;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private void NestAttemptSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes made by RefreshNestAttemptList itself.
            if (_updatingNestAttempts)
            {
                return;
            }
            var attempt = NestAttemptSelector.SelectedItem as NestAttempt;
            Corel.Interop.VGCore.Shape shape = FindNestAttemptShape(attempt);
            // A missing shape is reported only when an attempt was actually chosen. A null
            // selection returns silently.
            if (shape == null)
            {
                if (attempt != null)
                {
                    NestStatusText.Text = "Deneme " + attempt.Number + " belgede bulunamadı (silinmiş olabilir).";
                }
                return;
            }
            try
            {
                // Selecting the group in the document lets the user see or move that layout right
                // away.
                shape.CreateSelection();
                _corelApplication.Refresh();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps the chosen attempt and deletes every other attempt's group in one undo step, after
        /// the user confirms.
        /// </summary>
        private void NestKeepAttempt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var keep = NestAttemptSelector.SelectedItem as NestAttempt;
                if (keep == null)
                {
                    throw new InvalidOperationException("Tutulacak denemeyi listeden seçin.");
                }
                // Comparison is by reference, so only the selected instance survives.
                var losers = _nestAttempts.Where(a => a != keep).ToList();
                if (losers.Count == 0)
                {
                    NestStatusText.Text = "Tek deneme var; silinecek başka diziliş yok.";
                    return;
                }
                // The default result is No, so dismissing the box cancels without deleting
                // anything.
                if (CorelHost.Message("Deneme #" + keep.Number + " tutulacak, diğer "
                    + losers.Count + " deneme belgeden silinecek. Devam edilsin mi?",
                    "Bunu Tut", MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    return;
                }
                Corel.Interop.VGCore.Document document = _corelApplication.ActiveDocument;
                int removed = 0;
                document.BeginCommandGroup("Yuvalama denemelerini temizle");
                try
                {
                    // Each deletion is tried on its own. Only successful ones are counted, and a
                    // failure skips that shape without stopping the loop.
                    foreach (NestAttempt loser in losers)
                    {
                        Corel.Interop.VGCore.Shape shape = FindNestAttemptShape(loser);
                        if (shape != null)
                        {
                            try
                            {
                                shape.Delete();
                                removed++;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                finally
                {
                    document.EndCommandGroup();
                    _corelApplication.Refresh();
                }
                // All other attempts leave the list even if their shapes were missing or could not
                // be deleted.
                _nestAttempts.RemoveAll(a => a != keep);
                RefreshNestAttemptList(keep);
                Corel.Interop.VGCore.Shape keepShape = FindNestAttemptShape(keep);
                if (keepShape != null)
                {
                    // The kept group is reselected, and a failure to select it is ignored.
                    try { keepShape.CreateSelection(); } catch { }
                }
                NestStatusText.Text = "Deneme #" + keep.Number + " tutuldu; " + removed + " deneme silindi.";
            }
            catch (Exception ex)
            {
                CorelHost.Message(ex.Message, "Bunu Tut", MessageBoxButton.OK,
                    MessageBoxImage.Warning, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// Deletes the selected attempt's group if it can still be found, then always drops the
        /// attempt from the list.
        /// </summary>
        private void NestDeleteAttempt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var attempt = NestAttemptSelector.SelectedItem as NestAttempt;
                if (attempt == null)
                {
                    throw new InvalidOperationException("Silinecek denemeyi listeden seçin.");
                }
                Corel.Interop.VGCore.Shape shape = FindNestAttemptShape(attempt);
                if (shape != null)
                {
                    Corel.Interop.VGCore.Document document = _corelApplication.ActiveDocument;
                    document.BeginCommandGroup("Yuvalama denemesini sil");
                    try
                    {
                        shape.Delete();
                    }
                    finally
                    {
                        document.EndCommandGroup();
                        _corelApplication.Refresh();
                    }
                }
                _nestAttempts.Remove(attempt);
                // Passing null selects the last remaining attempt. The refresh flag keeps that
                // selection from changing the document selection.
                RefreshNestAttemptList(null);
                NestStatusText.Text = "Deneme #" + attempt.Number + " silindi.";
            }
            catch (Exception ex)
            {
                CorelHost.Message(ex.Message, "Denemeyi Sil", MessageBoxButton.OK,
                    MessageBoxImage.Warning, MessageBoxResult.None);
            }
        }

        // Seçilen nesnenin etiketi (sıra, ad, ölçü), kimliği, ölçüsü ve CutContour çizgisi olup olmadığı.
        private NestCandidate DescribeNestShape(Corel.Interop.VGCore.Shape shape, int index)
        {
            // A name that cannot be read stays empty, and the label then falls back to a generic
            // word.
            string name = "";
            try { name = shape.Name; } catch { }
            double width = ToMillimeters(shape.SizeWidth);
            double height = ToMillimeters(shape.SizeHeight);
            // AddCutContourShapes fills this range for the shape. HasCut is true only when the
            // range ends up non-empty.
            Corel.Interop.VGCore.ShapeRange cuts = _corelApplication.CreateShapeRange();
            AddCutContourShapes(shape, cuts);
            return new NestCandidate
            {
                Shape = shape,
                Label = index + ". " + (string.IsNullOrWhiteSpace(name) ? "Nesne" : name) + " ("
                    + width.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " × "
                    + height.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " mm)",
                StaticId = SafeStaticId(shape),
                WidthMm = width,
                HeightMm = height,
                HasCut = cuts.Count > 0,
            };
        }

        private List<NestRegion> ExtractNestRegions(NestCandidate candidate, double cellMm, out NestDebugShape info)
        {
            // When cut-contour shapes are found, only they are sampled. Otherwise the leaf shapes
            // are. Each curve becomes a region, which is rescaled onto the shape's real box when
            // the sampled bounds disagree.
            info = new NestDebugShape { Label = candidate.Label };
            var leaves = new List<Corel.Interop.VGCore.Shape>();
            Corel.Interop.VGCore.ShapeRange cutTargets = _corelApplication.CreateShapeRange();
            AddCutContourShapes(candidate.Shape, cutTargets);
            if (cutTargets.Count > 0)
            {
                foreach (Corel.Interop.VGCore.Shape contour in cutTargets.Shapes)
                {
                    leaves.Add(contour);
                }
                // UsedCutLine records in the dump that the cut lines, not the artwork, defined the
                // outline.
                info.UsedCutLine = true;
            }
            else
            {
                AddLeafShapes(candidate.Shape, leaves);
            }
            var regions = new List<NestRegion>();
            double actualMinX = double.MaxValue, actualMinY = double.MaxValue;
            double actualMaxX = double.MinValue, actualMaxY = double.MinValue;
            foreach (Corel.Interop.VGCore.Shape leaf in leaves)
            {
                Corel.Interop.VGCore.Curve curve;
                try
                {
                    curve = leaf.DisplayCurve;
                }
                catch
                {
                    // Leaves without a readable display curve are skipped.
                    continue;
                }
                if (curve == null)
                {
                    continue;
                }
                var region = CurveToRegion(curve, cellMm);
                // A curve that produced neither rings nor open paths adds nothing and is dropped.
                if (region.Rings.Count == 0 && region.OpenPaths.Count == 0)
                {
                    continue;
                }
                double leafMinX, leafMinY, leafWidth, leafHeight;
                try
                {
                    leafMinX = ToMillimeters(leaf.LeftX);
                    leafMinY = ToMillimeters(leaf.BottomY);
                    leafWidth = ToMillimeters(leaf.SizeWidth);
                    leafHeight = ToMillimeters(leaf.SizeHeight);
                }
                catch
                {
                    // If the real bounds cannot be read, the region is kept unchecked and is left
                    // out of ActualBox.
                    regions.Add(region);
                    continue;
                }
                // The displayed curve's points are sampled one by one from Corel; a sample whose
                // bounds disagree with the shape's real bounds is rescaled onto the real box.
                var sampled = ShapeNestEngine.BoundsOf(new[] { region });
                // Tolerance is the larger of 0.30 mm and 1% of the longer side. A 200 mm leaf
                // allows 2.0 mm, and a 20 mm leaf allows 0.30 mm.
                double tolerance = Math.Max(0.30, 0.01 * Math.Max(leafWidth, leafHeight));
                if (Math.Abs(sampled.MinX - leafMinX) > tolerance
                    || Math.Abs(sampled.MinY - leafMinY) > tolerance
                    || Math.Abs(sampled.Width - leafWidth) > tolerance
                    || Math.Abs(sampled.Height - leafHeight) > tolerance)
                {
                    // Scaling needs non-zero extents on both sides. Otherwise the sample is kept
                    // as it is.
                    if (sampled.Width > 1e-9 && sampled.Height > 1e-9
                        && leafWidth > 0 && leafHeight > 0)
                    {
                        // Example: a sampled width of 98 mm against a real 100 mm gives sx ≈
                        // 1.0204, so a point 49 mm from the sampled left edge lands 50 mm from
                        // leafMinX.
                        double sx = leafWidth / sampled.Width;
                        double sy = leafHeight / sampled.Height;
                        Func<NestPoint, NestPoint> map = p => new NestPoint(
                            leafMinX + (p.X - sampled.MinX) * sx,
                            leafMinY + (p.Y - sampled.MinY) * sy);
                        var corrected = new NestRegion();
                        foreach (var ring in region.Rings)
                        {
                            corrected.Rings.Add(ring.Select(map).ToList());
                        }
                        foreach (var open in region.OpenPaths)
                        {
                            corrected.OpenPaths.Add(open.Select(map).ToList());
                        }
                        region = corrected;
                        info.Corrected = true;
                    }
                }
                // The real box is the union of every leaf's reported bounds, and the dump compares
                // it with the sampled box.
                actualMinX = Math.Min(actualMinX, leafMinX);
                actualMinY = Math.Min(actualMinY, leafMinY);
                actualMaxX = Math.Max(actualMaxX, leafMinX + leafWidth);
                actualMaxY = Math.Max(actualMaxY, leafMinY + leafHeight);
                info.Rings += region.Rings.Count;
                info.OpenPaths += region.OpenPaths.Count;
                info.Points += region.Rings.Sum(r => r.Count) + region.OpenPaths.Sum(r => r.Count);
                regions.Add(region);
            }
            ShapeNestEngine.Bounds box = ShapeNestEngine.BoundsOf(regions);
            info.SampledBox = new[] { Math.Round(box.MinX, 2), Math.Round(box.MinY, 2), Math.Round(box.Width, 2), Math.Round(box.Height, 2) };
            // ActualBox stays null when no leaf had readable bounds.
            info.ActualBox = actualMinX == double.MaxValue ? null : new[] {
                Math.Round(actualMinX, 2), Math.Round(actualMinY, 2),
                Math.Round(actualMaxX - actualMinX, 2), Math.Round(actualMaxY - actualMinY, 2) };
            return regions;
        }

        private NestRegion CurveToRegion(Corel.Interop.VGCore.Curve curve, double cellMm)
        {
            var region = new NestRegion();
            // Yarım hücrede bir örnek (en az 0,1 mm); yol başına 12 ile 4000 arası nokta.
            double step = Math.Max(cellMm / 2.0, 0.1);
            foreach (Corel.Interop.VGCore.SubPath subPath in curve.SubPaths)
            {
                try
                {
                    // The length stays in native units for GetPointPositionAt. The mm copy only
                    // sets the sample count.
                    double length = subPath.Length; // Corel-native units along the path
                    double lengthMm = ToMillimeters(length);
                    if (lengthMm <= 0)
                    {
                        continue;
                    }
                    int samples = (int)Math.Min(4000, Math.Max(12, Math.Ceiling(lengthMm / step)));
                    var ring = new List<NestPoint>(samples + 1);
                    // Offsets run from 0 up to just before the full length. A closed path's end
                    // equals its start, so the ring needs no duplicate closing point.
                    for (int i = 0; i < samples; i++)
                    {
                        double x, y;
                        subPath.GetPointPositionAt(out x, out y, length * i / samples,
                            Corel.Interop.VGCore.cdrSegmentOffsetType.cdrAbsoluteSegmentOffset);
                        ring.Add(new NestPoint(ToMillimeters(x), ToMillimeters(y)));
                    }
                    // Open paths are kept apart from closed rings.
                    if (!subPath.Closed)
                    {
                        // The sample grid never lands exactly on the end node, so add it explicitly.
                        double endX, endY;
                        subPath.GetPointPositionAt(out endX, out endY, length,
                            Corel.Interop.VGCore.cdrSegmentOffsetType.cdrAbsoluteSegmentOffset);
                        ring.Add(new NestPoint(ToMillimeters(endX), ToMillimeters(endY)));
                        region.OpenPaths.Add(ring);
                    }
                    else
                    {
                        // Closed subpaths become rings. A subpath that throws is dropped while the
                        // others are kept.
                        region.Rings.Add(ring);
                    }
                }
                catch
                {
                }
            }
            return region;
        }
        /// <summary>
        /// Plain text file with one product id per line, under the add-in data folder.
        /// </summary>
        private string OrderLineProductsPath => Path.Combine(_dataDirectory, "order-line-products.txt");

        private HashSet<Guid> OrderLineProducts
        {
            get
            {
                // The set is loaded once and cached. A read failure leaves an empty set cached for
                // the rest of the session.
                if (_orderLineProducts != null)
                {
                    return _orderLineProducts;
                }
                _orderLineProducts = new HashSet<Guid>();
                try
                {
                    if (File.Exists(OrderLineProductsPath))
                    {
                        foreach (string line in File.ReadAllLines(OrderLineProductsPath))
                        {
                            Guid id;
                            // Lines that do not parse as a GUID after trimming are skipped.
                            if (Guid.TryParse(line.Trim(), out id))
                            {
                                _orderLineProducts.Add(id);
                            }
                        }
                    }
                }
                catch
                {
                }
                return _orderLineProducts;
            }
        }

        private void SaveOrderLineProducts()
        {
            try
            {
                Directory.CreateDirectory(_dataDirectory);
                // The "D" format writes hyphenated GUIDs, which Guid.TryParse reads back on the
                // next load.
                File.WriteAllLines(OrderLineProductsPath, OrderLineProducts.Select(id => id.ToString("D")).ToArray());
            }
            catch (Exception ex)
            {
                LogSaveFailure("order-line-products", ex);
            }
        }

        /// <summary>True when the product can take a custom file — natively (BrisaRa
        /// attribute) or through its manual per-order setting.</summary>
        private bool IsCustomizable(BrisaRaCustomerProduct product)
        {
            // Null gives false. Otherwise the product's own flag or a locally saved id is enough.
            return product != null
                   && (product.IsCustomizable || OrderLineProducts.Contains(product.ProductId));
        }

        private bool IsCustomizable(BrisaRaDocumentLine line)
        {
            // Same rule as the product overload, applied to a document line's flag and product id.
            return line != null
                   && (line.IsCustomizable || OrderLineProducts.Contains(line.ProductId));
        }

        private void OrderLinePerProductCheck_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores changes made by SyncOrderLinePerProductCheck.
            if (_updatingOrderLines)
            {
                return;
            }
            var product = FileProductList?.SelectedItem as BrisaRaCustomerProduct;
            if (product == null)
            {
                return;
            }
            // The set is changed, saved at once and the order lines are reloaded, so the new
            // binding rule takes effect right away.
            if (OrderLinePerProductCheck.IsChecked == true)
            {
                OrderLineProducts.Add(product.ProductId);
            }
            else
            {
                OrderLineProducts.Remove(product.ProductId);
            }
            SaveOrderLineProducts();
            RefreshOrderLinesAsync(false, null);
        }

        /// <summary>Keeps the "sipariş satırına bağlansın" box in line with the selected
        /// product.</summary>
        private void SyncOrderLinePerProductCheck(BrisaRaCustomerProduct product)
        {
            if (OrderLinePerProductCheck == null)
            {
                return;
            }
            _updatingOrderLines = true;
            try
            {
                // The box is disabled for natively customizable products, since their answer is
                // always yes. A null product leaves it disabled and unchecked.
                OrderLinePerProductCheck.IsEnabled = product != null && !product.IsCustomizable;
                OrderLinePerProductCheck.IsChecked = IsCustomizable(product);
                OrderLinePerProductCheck.ToolTip = product != null && product.IsCustomizable
                    ? "Ürüne BrisaRa'de nitelik bağlı; tasarım her zaman sipariş satırına bağlanır."
                    : "İşaretliyse bu üründe tasarım dosyası ürüne değil seçilen sipariş/fatura satırına bağlanır (her sipariş ayrı tasarım). Seçim bu bilgisayarda saklanır; kalıcı olması için ürüne BrisaRa'de bir nitelik bağlayın.";
            }
            finally
            {
                _updatingOrderLines = false;
            }
        }

        /// <summary>The picked order line to bind the design to, or null when the line
        /// picker is hidden.</summary>
        private BrisaRaOrderLine SelectedOrderLine =>
            FileOrderLinePanel?.Visibility == Visibility.Visible
                ? FileOrderLineSelector.SelectedItem as BrisaRaOrderLine
                : null;
    }
}
