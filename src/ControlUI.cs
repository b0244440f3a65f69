/*
 * Hosts the add-in's docker panel inside CorelDRAW. The constructor casts the host application
 * object and wires the timers. Loaded subscribes to document and selection events and registers a
 * global docker hotkey; only the first time, it also restores saved state, field defaults and
 * license state and starts an update check. Unloaded reverses the per-load steps. Tab and button
 * shortcuts live in two dictionaries that the manager and capture dialogs edit, save to separate
 * files and check against each other and the fixed docker hotkey; a startup prompt offers a
 * pending update.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace VallaBex.Addin {
    public partial class ControlUI : UserControl {
        /// <summary>
        /// Both casts use as, so a host object that lacks the interop Application or event
        /// interface leaves that field null, and Loaded checks the events field before subscribing.
        /// Tick handlers are attached once here, so repeated Loaded and Unloaded cycles never stack
        /// duplicate timer handlers.
        /// </summary>
        public ControlUI(object application) {
            InitializeComponent();
            // The panel may be constructed before this shared UI thread has a
            // WPF SynchronizationContext. Create it explicitly so the async
            // sync/update UI continuations are marshalled back to this one
            // dispatcher.
            if (SynchronizationContext.Current == null) {
                SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher));
            }
            _duplicateUiReady = true;
            _corelApplication = application as Corel.Interop.VGCore.Application;
            _applicationEvents = application as Corel.Interop.VGCore.DIVGApplicationEvents_Event;
            _customerSearchTimer.Tick += CustomerSearchTimer_Tick;
            _productSearchTimer.Tick += ProductSearchTimer_Tick;
            _fileCustomerSearchTimer.Tick += FileCustomerSearchTimer_Tick;
            _fileProductSearchTimer.Tick += FileProductSearchTimer_Tick;
            _documentLinkTimer.Tick += DocumentLinkTimer_Tick;
        }

        private async void ControlUI_Loaded(object sender, RoutedEventArgs e) {
            // Loaded fires again whenever CorelDRAW re-hosts the docker; Unloaded undid the steps before the flag checks.
            CorelHost.Initialize(GetCorelWindowHandle, this);
            // _isSubscribed stops a second Loaded from adding the four handlers twice; it is
            // cleared only by Unloaded after the handlers are detached.
            if (!_isSubscribed && _applicationEvents != null) {
                _applicationEvents.SelectionChange += Application_SelectionChange;
                _applicationEvents.DocumentOpen += Application_DocumentOpen;
                _applicationEvents.DocumentNew += Application_DocumentNew;
                _applicationEvents.DocumentClose += Application_DocumentClose;
                _isSubscribed = true;
            }
            _documentLinkTimer.Start();
            WireTabDragReorder();
            // The hotkey needs the HwndSource hosting this control, so it is created only once the
            // control has a presentation source. The callback reads _licenseActive at key-press
            // time, so a later license change takes effect without registering the hotkey again.
            if (_dockerHotKey == null && PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource source) {
                try {
                    _dockerHotKey = new HotKeyService(source, Key.F12, ModifierKeys.Control | ModifierKeys.Shift, () => { if (_licenseActive) ShowDocker(); });
                } catch (Exception ex) {
                    LogSaveFailure("docker-hotkey", ex);
                }
            }
            if (_stateLoaded) {
                return;
            }
            _stateLoaded = true;
            LoadSavedState();
            // Built-in defaults are the texts the boxes have once the saved state is in.
            WireFieldDefaults();
            LoadFieldDefaults();
            // Each _fieldDefaults value is written to the TextBox of the same name in this
            // control's name scope; keys that name no element, or a non-TextBox element, are
            // skipped.
            foreach (KeyValuePair<string, string> pair in _fieldDefaults) {
                if (FindName(pair.Key) is TextBox box) {
                    box.Text = pair.Value;
                }
            }
            LoadApiSettingsIntoForm();
            // The license check is awaited first, so customer loading and currency refresh start
            // only when _licenseActive is true. Both are started without awaiting, which lets
            // Loaded return while they run.
            await RefreshLicenseStateAsync();
            if (_licenseActive) {
                if (_apiSettings.LoadCustomersOnStartup) {
                    _ = LoadCustomersAsync(string.Empty);
                }
                _ = RefreshCalculatorCurrenciesAsync();
            }
            if (!_updateCheckCompleted) {
                _updateCheckCompleted = true;
                _ = CheckManualUpdateAsync(promptOnStartup: true);
            }
        }

        /// <summary>
        /// Stops the one-second document link timer and detaches the four application events, so
        /// the host does not call into a panel that is not shown. The hotkey is disposed and set to
        /// null so the next Loaded registers it again against the new window source.
        /// </summary>
        private void ControlUI_Unloaded(object sender, RoutedEventArgs e) {
            _documentLinkTimer.Stop();
            if (_isSubscribed && _applicationEvents != null) {
                _applicationEvents.SelectionChange -= Application_SelectionChange;
                _applicationEvents.DocumentOpen -= Application_DocumentOpen;
                _applicationEvents.DocumentNew -= Application_DocumentNew;
                _applicationEvents.DocumentClose -= Application_DocumentClose;
                _isSubscribed = false;
            }
            _dockerHotKey?.Dispose();
            _dockerHotKey = null;
        }

        /// <summary>
        /// Builds a square icon button whose glyph uses the Segoe MDL2 Assets font at half the
        /// button size, so size 30 gives a 15-point glyph. The 3-unit left margin spaces adjacent
        /// icon buttons apart.
        /// </summary>
        private static Button LabelIconButton(string glyph, string toolTip, double size) {
            return new Button {
                Content = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = size / 2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                ToolTip = toolTip,
                Width = size,
                Height = size,
                Padding = new Thickness(0),
                Margin = new Thickness(3, 0, 0, 0)
            };
        }

        /// <summary>
        /// Picks a display label in this order: string content, TextBlock text, string tooltip,
        /// control name, then a fixed placeholder. A null or whitespace-only value at any step
        /// falls through to the next.
        /// </summary>
        private static string ButtonLabel(Button button) {
            if (button.Content is string text && !string.IsNullOrWhiteSpace(text)) {
                return text;
            }
            if (button.Content is TextBlock block && !string.IsNullOrWhiteSpace(block.Text)) {
                return block.Text;
            }
            if (!string.IsNullOrWhiteSpace(button.ToolTip as string)) {
                return (string)button.ToolTip;
            }
            return !string.IsNullOrWhiteSpace(button.Name) ? button.Name : "(adsız düğme)";
        }

        private string ButtonShortcutsPath => Path.Combine(_dataDirectory, "button-shortcuts.txt");

        /// <summary>
        /// Writes one line per button shortcut as id|key|modifiers, storing Key and ModifierKeys as
        /// integers; for example, Ctrl+Shift stores modifiers 6 (Control 2 + Shift 4). Failures are
        /// logged rather than thrown, so a folder that cannot be written does not break an
        /// assignment in progress.
        /// </summary>
        private void SaveButtonShortcuts() {
            try {
                Directory.CreateDirectory(_dataDirectory);
                File.WriteAllLines(ButtonShortcutsPath, _buttonShortcuts.Select(kv => kv.Key + "|" + ((int)kv.Value.Key) + "|" + ((int)kv.Value.Modifiers)));
            } catch (Exception ex) {
                LogSaveFailure("button-shortcuts", ex);
            }
        }

        /// <summary>
        /// Reads the file written by SaveButtonShortcuts and overwrites matching ids in
        /// _buttonShortcuts. A line is skipped unless it splits into exactly three fields with a
        /// non-empty id, two integers and non-zero modifiers, so an id containing | is ignored. An
        /// exception, including one from the KeyGesture constructor, stops reading the remaining
        /// lines and is logged.
        /// </summary>
        private void LoadButtonShortcuts() {
            try {
                if (!File.Exists(ButtonShortcutsPath)) {
                    return;
                }
                foreach (string line in File.ReadAllLines(ButtonShortcutsPath)) {
                    string[] parts = line.Split('|');
                    if (parts.Length == 3 && !string.IsNullOrEmpty(parts[0]) && int.TryParse(parts[1], out int key) && int.TryParse(parts[2], out int mods) && mods != 0) {
                        _buttonShortcuts[parts[0]] = new KeyGesture((Key)key, (ModifierKeys)mods);
                    }
                }
            } catch (Exception ex) {
                LogSaveFailure("button-shortcuts-load", ex);
            }
        }

        /// <summary>
        /// Returns true as soon as any stored gesture matches, even when its target is missing,
        /// disabled or hidden, so the caller treats the key as consumed. Only an enabled, visible
        /// button receives a synthesized Click event. Targets are rediscovered on every match, so
        /// an id with no current button finds nothing.
        /// </summary>
        private bool TryInvokeButtonShortcut(KeyEventArgs e) {
            foreach (KeyValuePair<string, KeyGesture> shortcut in _buttonShortcuts) {
                if (shortcut.Value.Matches(null, e)) {
                    ShortcutTarget target = DiscoverShortcutTargets().FirstOrDefault(t => t.Id == shortcut.Key && t.Button != null);
                    if (target?.Button == null || !target.Button.IsEnabled || !target.Button.IsVisible) {
                        return true;
                    }
                    target.Button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Every assigned gesture (tab activations + button shortcuts), as id-labeled tuples —
        /// the corpus the "Kısayollar" dialog detects collisions against.
        /// </summary>
        private IEnumerable<(string Id, string Label, KeyGesture Gesture)> AllAssignedShortcuts(List<ShortcutTarget> targets) {
            // Tab targets are looked up in _tabShortcuts by tab Name and all other targets in
            // _buttonShortcuts by Id; targets without a gesture yield nothing.
            foreach (ShortcutTarget target in targets) {
                KeyGesture gesture = target.Tab != null
                    ? (_tabShortcuts.TryGetValue(target.Tab.Name, out KeyGesture g) ? g : null)
                    : (_buttonShortcuts.TryGetValue(target.Id, out KeyGesture b) ? b : null);
                if (gesture != null) {
                    yield return (target.Id, target.Label, gesture);
                }
            }
            // The fixed docker hotkey that ControlUI_Loaded registers is yielded last, so a new
            // Ctrl+Shift+F12 assignment is reported as a conflict.
            yield return ("fixed:ShowDocker", "Paneli Göster (sabit)", new KeyGesture(Key.F12, ModifierKeys.Control | ModifierKeys.Shift));
        }

        /// <summary>
        /// Builds the shortcut manager dialog in code: a note, a rows panel rebuilt by refreshRows,
        /// and a Close button. Each edit updates the dictionaries and files at once, so closing the
        /// dialog leaves nothing further to save.
        /// </summary>
        private void ShowShortcutManager_Click(object sender, RoutedEventArgs e) {
            List<ShortcutTarget> targets = DiscoverShortcutTargets();
            StackPanel list = new StackPanel { Margin = new Thickness(14, 8, 14, 8) };
            list.Children.Add(new TextBlock {
                Text = "Not: CorelDRAW'ın kendi menü kısayollarıyla çakışma otomatik tespit edilemiyor (CorelDRAW'ın otomasyon arabirimi bunu desteklemiyor). Yalnızca eklentinin kendi kısayolları ve Windows düzeyinde başka uygulamalarla olası çakışmalar kontrol edilir.",
                FontSize = 11.5,
                Foreground = Brushes.Gray,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // refreshRows is declared before it is assigned so the lambda can hand itself to each
            // row's handlers and to the capture dialog. Any change then rebuilds the whole list
            // from the current dictionaries.
            Action refreshRows = null;
            StackPanel rowsHost = new StackPanel();
            list.Children.Add(rowsHost);
            refreshRows = () => {
                rowsHost.Children.Clear();
                string lastGroup = null;
                foreach (ShortcutTarget target in targets) {
                    // A header is added whenever GroupLabel differs from the previous target's, so
                    // targets must arrive ordered by group to get one header per group. Leading
                    // targets whose group label is null get no header, because lastGroup starts as
                    // null.
                    if (target.GroupLabel != lastGroup) {
                        lastGroup = target.GroupLabel;
                        rowsHost.Children.Add(new TextBlock {
                            Text = lastGroup,
                            FontWeight = FontWeights.Bold,
                            FontSize = 13,
                            Margin = new Thickness(0, 12, 0, 4)
                        });
                    }
                    KeyGesture current = target.Tab != null
                        ? (_tabShortcuts.TryGetValue(target.Tab.Name, out KeyGesture tg) ? tg : null)
                        : (_buttonShortcuts.TryGetValue(target.Id, out KeyGesture bg) ? bg : null);

                    // The label column takes the remaining width, the gesture text takes 150
                    // units, and the assign and clear icon buttons take 36 each.
                    Grid row = new Grid { Margin = new Thickness(0, 0, 0, 3) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
                    TextBlock label = new TextBlock { Text = target.Label, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = target.Label };
                    Grid.SetColumn(label, 0);
                    row.Children.Add(label);
                    TextBlock gesture = new TextBlock {
                        Text = current != null ? new KeyGestureConverter().ConvertToString(current) : "—",
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = current != null ? Brushes.DarkGreen : Brushes.Gray,
                        FontWeight = FontWeights.SemiBold
                    };
                    Grid.SetColumn(gesture, 1);
                    row.Children.Add(gesture);
                    Button assign = LabelIconButton("\uE710", "Kısayol Ata", 30);
                    Grid.SetColumn(assign, 2);
                    row.Children.Add(assign);
                    assign.Click += (s, args) => CaptureTargetShortcut(target, targets, refreshRows);
                    Button clear = LabelIconButton("\uE74D", "Kısayolu Kaldır", 30);
                    // With no gesture assigned there is nothing to remove, so clear stays
                    // disabled.
                    clear.IsEnabled = current != null;
                    Grid.SetColumn(clear, 3);
                    row.Children.Add(clear);
                    // Removes the gesture from whichever dictionary the target uses and rewrites
                    // both files. It then rebuilds the rows so this row's text and enabled state
                    // show the removal.
                    clear.Click += (s, args) => {
                        if (target.Tab != null) {
                            _tabShortcuts.Remove(target.Tab.Name);
                        } else {
                            _buttonShortcuts.Remove(target.Id);
                        }
                        SaveShortcuts();
                        SaveButtonShortcuts();
                        refreshRows();
                    };
                    rowsHost.Children.Add(row);
                }
            };
            refreshRows();

            ScrollViewer scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Button close = LabelFormButton("Kapat", 38);
            close.IsCancel = true;
            // DockPanel (not Grid.RowDefinitions) so the list gets every remaining pixel.
            DockPanel shell = new DockPanel { Margin = new Thickness(4) };
            DockPanel.SetDock(close, Dock.Bottom);
            shell.Children.Add(close);
            shell.Children.Add(scroll);
            // Clamps the height to the work area minus 100, kept between 420 and 680. A 1040-unit
            // work area gives 680, a 700-unit one gives 600, and a 400-unit one gives 420.
            double dialogHeight = Math.Min(680, Math.Max(420, SystemParameters.WorkArea.Height - 100));
            Window dialog = new Window {
                Title = "Klavye Kısayolları",
                Width = 520, Height = dialogHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = shell,
                Background = Brushes.WhiteSmoke
            };
            // Setting DialogResult on a modal window closes it, and IsCancel lets Esc close it the
            // same way.
            close.Click += (s, args) => { dialog.DialogResult = true; };
            PrepareModernWindow(dialog);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Opens a small modal window that captures one key combination for target. Its
        /// PreviewKeyDown handler checks the gesture and resolves conflicts with assigned shortcuts
        /// and with the HotKeyService global probe. It then stores the gesture and closes the
        /// window. refreshRows runs on Closed, however the window was closed.
        /// </summary>
        private void CaptureTargetShortcut(ShortcutTarget target, List<ShortcutTarget> targets, Action refreshRows) {
            TextBox input = new TextBox {
                Margin = new Thickness(16, 16, 16, 6),
                Height = 36,
                FontSize = 16,
                IsReadOnly = true,
                Text = "Kısayola basın…"
            };
            TextBlock status = new TextBlock {
                Margin = new Thickness(16, 0, 16, 12),
                FontSize = 12,
                Foreground = Brushes.Firebrick,
                TextWrapping = System.Windows.TextWrapping.Wrap
            };
            StackPanel shell = new StackPanel();
            shell.Children.Add(input);
            shell.Children.Add(status);
            Window dialog = new Window {
                Title = target.Label + " · kısayol",
                Width = 380, Height = 165,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = shell
            };
            input.PreviewKeyDown += (sender, args) => {
                // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
                // Alt combinations are read from there.
                Key key = args.Key == Key.System ? args.SystemKey : args.Key;
                // A press of only a modifier returns without marking the event handled, so the
                // user can keep holding it and press the main key next.
                if (key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftShift || key == Key.RightShift || key == Key.LeftAlt || key == Key.RightAlt) {
                    return;
                }
                // Keyboard.Modifiers is read at the moment of the press; a bare key is rejected so
                // plain typing keys are never stored as shortcuts.
                if (Keyboard.Modifiers == ModifierKeys.None) {
                    status.Text = "En az bir Ctrl/Alt/Shift ile birlikte basın.";
                    args.Handled = true;
                    return;
                }
                KeyGesture gesture;
                try {
                    gesture = new KeyGesture(key, Keyboard.Modifiers);
                } catch (NotSupportedException) {
                    // Shift alone with a letter or digit is typing, not a gesture.
                    status.Text = "Harf ve rakamlar için Ctrl veya Alt ile birlikte basın.";
                    args.Handled = true;
                    return;
                }
                // KeyGestureConverter gives the same text the manager list shows for a gesture,
                // such as Ctrl+Shift+K.
                string display = new KeyGestureConverter().ConvertToString(gesture);
                input.Text = display;
                args.Handled = true;

                // Check collisions against the FULL corpus (all tabs + all buttons), not just siblings.
                (string Id, string Label, KeyGesture Gesture) conflict = AllAssignedShortcuts(targets)
                    .FirstOrDefault(a => a.Id != target.Id && a.Gesture.Key == gesture.Key && a.Gesture.Modifiers == gesture.Modifiers);
                // The default tuple that FirstOrDefault returns has a null Id, which is how an
                // absence of conflict is detected. The target's own entry is excluded by Id, so
                // assigning its current combination again is not reported.
                if (conflict.Id != null) {
                    MessageBoxResult answer = CorelHost.Message(display + " zaten \"" + conflict.Label + "\" için kullanılıyor. Üzerine yazılsın mı?", "Kısayol Çakışması", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);
                    // Declining leaves both dictionaries untouched and keeps the window open for
                    // another attempt.
                    if (answer != MessageBoxResult.Yes) {
                        status.Text = "İptal edildi.";
                        return;
                    }
                }
                // Lazy OS-level probe: only here, when the user explicitly assigns a shortcut.
                if (HotKeyService.TryProbeGlobalConflict(key, Keyboard.Modifiers, out string globalConflict)
                    && CorelHost.Message(globalConflict + "\n\nYine de bu kısayolu atamak istiyor musunuz?", "Olası Kısayol Çakışması", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes) {
                    status.Text = "İptal edildi.";
                    return;
                }
                // The other target loses its shortcut only once this assignment is certain.
                if (conflict.Id != null) {
                    // conflictTarget comes from the same target list. No target is looked up for
                    // the fixed docker entry, so in that case nothing is removed.
                    ShortcutTarget conflictTarget = targets.FirstOrDefault(t => t.Id == conflict.Id);
                    if (conflictTarget?.Tab != null) {
                        _tabShortcuts.Remove(conflictTarget.Tab.Name);
                    } else if (conflictTarget != null) {
                        _buttonShortcuts.Remove(conflictTarget.Id);
                    }
                    // The other target may be kept in the other file (tab vs button).
                    SaveShortcuts();
                    SaveButtonShortcuts();
                }
                // The new gesture goes into the dictionary for the target's kind, replacing any
                // earlier gesture under the same key, and only that file is rewritten.
                if (target.Tab != null) {
                    _tabShortcuts[target.Tab.Name] = gesture;
                    SaveShortcuts();
                } else {
                    _buttonShortcuts[target.Id] = gesture;
                    SaveButtonShortcuts();
                }
                // Closing through DialogResult fires Closed, which rebuilds the manager rows with
                // the new assignment.
                dialog.DialogResult = true;
            };
            dialog.Closed += (s, args) => refreshRows();
            // Focus is set after Loaded so key presses reach the read-only box whose
            // PreviewKeyDown does the capture.
            dialog.Loaded += (s, args) => {
                input.Focus();
                Keyboard.Focus(input);
            };
            PrepareModernWindow(dialog);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Shows the startup update prompt at most once per instance, after a delay and an idle
        /// dispatcher pass. If the user accepts, it awaits StartManualUpdateAsync. Any exception
        /// while building or showing the prompt is written to AvailableVersionText instead of
        /// propagating.
        /// </summary>
        private async Task PromptStartupUpdateAsync(Version current) {
            // _startupUpdatePromptShown is set before the first await, so a second call during the
            // delay returns here instead of showing another dialog.
            if (_startupUpdatePromptShown || _availableUpdate == null) {
                return;
            }
            _startupUpdatePromptShown = true;
            try {
                // Give a freshly started CorelDRAW time to finish opening its own
                // startup documents before the WPF dialog asks for modal input.
                await Task.Delay(1500);
                // Awaiting an empty callback at ApplicationIdle priority resumes only after the
                // dispatcher has finished its higher-priority work.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                // The pending update is checked again after the waits, so the prompt is skipped if
                // it was cleared in the meantime.
                if (_availableUpdate == null) {
                    return;
                }

                // The count only adds a warning line. If enumeration fails, the count stays at
                // whatever was reached, possibly zero.
                int dirtyDocuments = 0;
                try {
                    foreach (Corel.Interop.VGCore.Document doc in _corelApplication.Documents) {
                        if (doc.Dirty) {
                            dirtyDocuments++;
                        }
                    }
                } catch {
                    // The question should not depend on document enumeration succeeding.
                }

                StackPanel body = new StackPanel { Margin = new Thickness(22) };
                body.Children.Add(new TextBlock {
                    Text = "VallaBex için yeni sürüm hazır",
                    FontSize = 17,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 12)
                });

                // A two-row grid puts captions in a fixed 120-unit column beside the version
                // values. addVersionRow places one caption and value pair in the given row and
                // bolds the new version.
                Grid versions = new Grid { Margin = new Thickness(0, 0, 0, 12) };
                versions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                versions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                versions.RowDefinitions.Add(new RowDefinition());
                versions.RowDefinitions.Add(new RowDefinition());
                Action<int, string, string, bool> addVersionRow = (int index, string caption, string value, bool bold) => {
                    TextBlock captionBlock = new TextBlock {
                        Text = caption,
                        Foreground = Brushes.SlateGray,
                        Margin = new Thickness(0, 2, 0, 2)
                    };
                    TextBlock valueBlock = new TextBlock {
                        Text = value,
                        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                        Margin = new Thickness(0, 2, 0, 2)
                    };
                    Grid.SetRow(captionBlock, index);
                    Grid.SetRow(valueBlock, index);
                    Grid.SetColumn(valueBlock, 1);
                    versions.Children.Add(captionBlock);
                    versions.Children.Add(valueBlock);
                };
                addVersionRow(0, "Kurulu sürüm", "v" + VersionText(current), false);
                addVersionRow(1, "Yeni sürüm", "v" + _availableUpdate.Version, true);
                body.Children.Add(versions);
                body.Children.Add(new TextBlock {
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    Text = "Şimdi güncellemek ister misiniz? CorelDRAW kapatılır, yeni sürüm kurulur ve CorelDRAW yeniden açılır."
                });
                if (dirtyDocuments > 0) {
                    body.Children.Add(new TextBlock {
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 10),
                        Foreground = Brushes.Firebrick,
                        Text = "Kaydedilmemiş " + dirtyDocuments + " belge açık. Güncellemeden önce CorelDRAW kaydetmeyi soracak; isterseniz önce \"Sonra\" deyip belgeleri kaydedin."
                    });
                }

                // Later is the cancel button, so Esc or a click closes the dialog with
                // updateRequested still false; Enter triggers the default Update button.
                Button later = new Button { Content = "Sonra", MinWidth = 110, Height = 38, Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
                Button update = new Button { Content = "Şimdi Güncelle", MinWidth = 150, Height = 38, IsDefault = true };
                StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
                buttons.Children.Add(update);
                buttons.Children.Add(later);
                body.Children.Add(buttons);
                // Tell the user how to get back to this later.
                body.Children.Add(new TextBlock {
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new Thickness(0, 12, 0, 0),
                    FontSize = 11.5,
                    Foreground = Brushes.SlateGray,
                    Text = "\"Sonra\" derseniz bu oturumda tekrar sorulmaz; Ayarlar sekmesindeki \"Güncelle\" düğmesiyle istediğiniz an güncelleyebilirsiniz."
                });

                Window dialog = new Window {
                    Title = "VallaBex güncellemesi",
                    Content = body,
                    Width = 460,
                    SizeToContent = SizeToContent.Height,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ShowInTaskbar = false
                };
                try {
                    // The process main window becomes the owner, so the dialog centers over it.
                    // When no main window handle exists yet, the dialog stays centered on the
                    // screen.
                    IntPtr owner = Process.GetCurrentProcess().MainWindowHandle;
                    if (owner != IntPtr.Zero) {
                        new System.Windows.Interop.WindowInteropHelper(dialog).Owner = owner;
                        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }
                } catch {
                    // Owner lookup is cosmetic; never let it block this prompt.
                }

                // The click handler sets this flag, which is read after ShowDialog returns, so the
                // update starts only once the dialog has closed.
                bool updateRequested = false;
                update.Click += (sender, args) => {
                    updateRequested = true;
                    dialog.DialogResult = true;
                };
                PrepareModernWindow(dialog);
                dialog.ShowDialog();
                if (updateRequested) {
                    await StartManualUpdateAsync(true);
                }
            } catch (Exception ex) {
                try {
                    // The fallback text keeps the available version visible alongside the
                    // exception message; when _availableUpdate is null, the version part is empty.
                    AvailableVersionText.Text = "v" + (_availableUpdate?.Version) + " hazır (soru gösterilemedi: " + ex.Message + ")";
                } catch {
                    // Nothing useful can be done if the panel text cannot be updated.
                }
            }
        }

        private readonly List<int> _obralorFillCreatedIds = new List<int>();
        private readonly Dictionary<int, double[]> _obralorFillMaterialById = new Dictionary<int, double[]>();
        private double _obralorFillDensity = 1.1;
        private int _obralorFillStackCount = 1;
        /// <summary>
        /// Ticks once per second while the panel is loaded; ControlUI_Loaded starts it and
        /// ControlUI_Unloaded stops it.
        /// </summary>
        private readonly DispatcherTimer _documentLinkTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private readonly ObservableCollection<DtfHeldItem> _dtfHeld = new ObservableCollection<DtfHeldItem>();
        /// <summary>
        /// Ordinal comparers make these keys case-sensitive exact matches, so a control name must
        /// match its key letter for letter to receive a default.
        /// </summary>
        private readonly Dictionary<string, string> _builtInFieldDefaults = new Dictionary<string, string>(StringComparer.Ordinal);
        private Dictionary<string, string> _fieldDefaults = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly object _localDesignScanLock = new object();
        /// <summary>
        /// Keys compare case-insensitively, so two keys that differ only in letter case share one
        /// cache entry.
        /// </summary>
        private readonly Dictionary<string, LocalDesignEntry> _localDesignCache = new Dictionary<string, LocalDesignEntry>(StringComparer.OrdinalIgnoreCase);
        private List<NestCandidate> _nestParts = new List<NestCandidate>();
        private readonly List<NestAttempt> _nestAttempts = new List<NestAttempt>();
        private readonly CalculatorEngine _calculator = new CalculatorEngine();
        private readonly ProductImageCacheKey _productImageCacheKey = new ProductImageCacheKey();
        private readonly List<string> _history = new List<string>();
        private readonly Dictionary<string, decimal> _memorySlots = new Dictionary<string, decimal>();
        private readonly List<CalculatorFunctionDefinition> _calculatorFunctions = new List<CalculatorFunctionDefinition>();
        private readonly List<decimal> _vatRates = new List<decimal>();
        private List<BrisaRaCurrencyRate> _calculatorCurrencies = new List<BrisaRaCurrencyRate>();
        /// <summary>
        /// Tab gestures are keyed by tab Name and button gestures by shortcut target Id. Each kind
        /// is saved to its own file, and both are searched when checking for conflicts.
        /// </summary>
        private readonly Dictionary<string, KeyGesture> _tabShortcuts = new Dictionary<string, KeyGesture>();
        private readonly Dictionary<string, KeyGesture> _buttonShortcuts = new Dictionary<string, KeyGesture>();
        /// <summary>
        /// Per-user application data folder that holds the shortcut files; SaveButtonShortcuts
        /// creates it when needed.
        /// </summary>
        private readonly string _dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VallaBex");
        private string _lastMemorySlot = "M1";
        private decimal _lastVatRate = 20m;
        /// <summary>
        /// Interval between Tick events for each search timer; the Tick handlers are attached in
        /// the constructor.
        /// </summary>
        private readonly DispatcherTimer _customerSearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        private readonly DispatcherTimer _productSearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        private readonly DispatcherTimer _fileCustomerSearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        private readonly DispatcherTimer _fileProductSearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        private List<BrisaRaCustomer> _visibleCustomers = new List<BrisaRaCustomer>();
        private int _invoicePage = 1;
        private int _orderPage = 1;
        private int _quotationPage = 1;
        private int _productPage = 1;
        private int _invoiceTotalPages = 1;
        private int _orderTotalPages = 1;
        private int _quotationTotalPages = 1;
        private int _productTotalPages = 1;
        private string _lastHorizontalPrimaryInput = "Count";
        private string _lastVerticalPrimaryInput = "Count";
        private string _productionToggleBuffer = string.Empty;

        /// <summary>
        /// When the DataGrid's own ScrollViewer has vertical room, each wheel event scrolls it by
        /// one line. Otherwise the nearest enclosing ScrollViewer moves by Delta/6 units, so a 120
        /// delta scrolls 20 units, upward for a positive delta. Marking the event handled stops the
        /// default handling from scrolling as well.
        /// </summary>
        private void DataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e) {
            DataGrid g = sender as DataGrid;
            if (g == null) return;
            ScrollViewer gridSv = FindVisualChild<ScrollViewer>(g);
            // ScrollableHeight is zero when the grid's content fits, which sends the wheel to the
            // outer viewer instead.
            if (gridSv != null && gridSv.ScrollableHeight > 0) {
                if (e.Delta > 0) gridSv.LineUp();
                else if (e.Delta < 0) gridSv.LineDown();
                e.Handled = true;
            } else {
                ScrollViewer outerSv = FindVisualParent<ScrollViewer>(g);
                if (outerSv != null) {
                    double offset = outerSv.VerticalOffset - e.Delta / 6.0;
                    outerSv.ScrollToVerticalOffset(offset);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Searches depth-first, testing each child before descending into it, and returns the
        /// first match. A match anywhere under an earlier child wins over a later sibling, even a
        /// shallower one. A null parent or no match returns null.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject {
            if (parent == null) {
                return null;
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++) {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T result = child as T;
                if (result == null) {
                    result = FindVisualChild<T>(child);
                }
                if (result != null) {
                    return result;
                }
            }
            return null;
        }
    }
}
