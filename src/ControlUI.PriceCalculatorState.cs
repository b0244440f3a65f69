using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace VallaBex.Addin
{
    public partial class ControlUI : UserControl
    {
        private sealed partial class go
        {
            internal void OnPresetSelected(
                object s,
                SelectionChangedEventArgs args
            )
            {
                string selected = presetName.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(selected)) return;
                Dictionary<string, string> preset;
                if (!aue().TryGetValue(selected, out preset)) return;
                if (preset.ContainsKey("Quantity")) quantityManuallyEdited = true;
                updating = true;
                try
                {
                    foreach (KeyValuePair<string, string> pair in preset)
                        if (fields.ContainsKey(pair.Key) && presetKeys.Contains(pair.Key)) atg(pair.Key, pair.Value);
                }
                finally { updating = false; }
                ats("values");
            }

            internal void OnNewPresetClicked(
                object s,
                RoutedEventArgs args
            )
            {
                if (!atb.PromptText("Yeni PreSet", "Ayar adını giriniz", "", out string name) || string.IsNullOrWhiteSpace(name)) return;
                Dictionary<string, Dictionary<string, string>> presets = aue();
                presets[name.Trim()] = presetKeys.ToDictionary(key => key, atf);
                Directory.CreateDirectory(atb._dataDirectory);
                File.WriteAllText(presetPath, new JavaScriptSerializer().Serialize(presets));
                auf(name.Trim());
            }

            internal void OnUpdatePresetClicked(
                object s,
                RoutedEventArgs args
            )
            {
                string selected = presetName.Text;
                if (string.IsNullOrWhiteSpace(selected))
                {
                    CorelHost.Message("Önce bir PreSet seçin ya da \"Yeni\" ile oluşturun.", "PreSet Güncelle", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                Dictionary<string, Dictionary<string, string>> presets = aue();
                presets[selected] = presetKeys.ToDictionary(key => key, atf);
                Directory.CreateDirectory(atb._dataDirectory);
                File.WriteAllText(presetPath, new JavaScriptSerializer().Serialize(presets));
                auf(selected);
            }

            internal void OnDeletePresetClicked(
                object s,
                RoutedEventArgs args
            )
            {
                string selected = presetName.Text;
                Dictionary<string, Dictionary<string, string>> presets = aue();
                if (!presets.Remove(selected)) return;
                File.WriteAllText(presetPath, new JavaScriptSerializer().Serialize(presets));
                auf("");
            }

            internal void OnResetClicked(
                object s,
                RoutedEventArgs args
            )
            {
                auf("");
                bool restored = false;
                try
                {
                    if (File.Exists(statePath))
                    {
                        Dictionary<string, string> state = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(statePath));
                        if (state.TryGetValue("Width", out string width) && state.TryGetValue("Height", out string height) && TryDouble(width, out double savedWidth) && TryDouble(height, out double savedHeight) && Math.Abs(savedWidth - sourceWidth) < 0.051 && Math.Abs(savedHeight - sourceHeight) < 0.051)
                        {
                            updating = true;
                            foreach (KeyValuePair<string, string> pair in state) if (fields.ContainsKey(pair.Key) && editableKeys.Contains(pair.Key)) atg(pair.Key, pair.Value);
                            foreach (string key in new string[] { "MaterialCurrency", "PrintCurrency" }) if (state.TryGetValue(key, out string code)) ((ComboBox)fields[key]).SelectedItem = currencies.FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase)) ?? currencies[0];
                            if (state.TryGetValue("Info", out string customer)) info.Text = customer;
                            if (state.TryGetValue("Quotation", out string quotation)) quote.Text = quotation;
                            quantityManuallyEdited = state.TryGetValue("QuantityManual", out string quantityManual) && quantityManual == "1";
                            restored = true;
                        }
                    }
                }
                catch { }
                finally { updating = false; }

                Dictionary<string, string> preferences = atn();
                updating = true;
                try
                {
                    foreach (string key in new string[] { "Gap", "Margin", "Thickness", "MaterialKgPrice", "PrintPrice" })
                        if (preferences.TryGetValue(key, out string value)) atg(key, value);
                    if (!string.IsNullOrWhiteSpace(linkedCustomerName)) info.Text = linkedCustomerName;
                    foreach (string key in new string[] { "MaterialCurrency", "PrintCurrency" })
                        if (preferences.TryGetValue(key, out string code)) ((ComboBox)fields[key]).SelectedItem = currencies.FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase)) ?? currencies[0];
                }
                finally { updating = false; }
                ats(restored ? "counts" : "automatic");
            }

            // The price-calculator dialog that owns this state fills these fields and sets `recalculate`.
            internal ControlUI atb;
            internal ComboBox presetName;
            internal Dictionary<string, Control> fields = new Dictionary<string, Control>();
            internal List<string> presetKeys = new List<string>();
            internal HashSet<string> editableKeys = new HashSet<string>();
            internal bool updating;
            internal bool quantityManuallyEdited;
            internal string presetPath;
            internal string defaultsPath;
            internal string statePath;
            internal double sourceWidth;
            internal double sourceHeight;
            internal TextBox info;
            internal TextBox quote;
            internal List<BrisaRaCurrencyRate> currencies = new List<BrisaRaCurrencyRate>();
            internal string linkedCustomerName;
            internal Action<string> recalculate;

            internal Dictionary<string, Dictionary<string, string>> aue()
            {
                try
                {
                    if (File.Exists(presetPath))
                        return new JavaScriptSerializer().Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(presetPath)) ?? new Dictionary<string, Dictionary<string, string>>();
                }
                catch { }
                return new Dictionary<string, Dictionary<string, string>>();
            }

            internal void auf(string select)
            {
                presetName.Items.Clear();
                foreach (string name in aue().Keys.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)) presetName.Items.Add(name);
                presetName.SelectedItem = string.IsNullOrEmpty(select) ? null : select;
            }

            internal void atg(string key, string value)
            {
                if (!fields.TryGetValue(key, out Control control)) return;
                if (control is TextBox box) box.Text = value ?? string.Empty;
                else if (control is ComboBox combo)
                    combo.SelectedItem = combo.Items.Cast<object>().FirstOrDefault(item => string.Equals(item is BrisaRaCurrencyRate rate ? rate.Code : item?.ToString(), value, StringComparison.OrdinalIgnoreCase)) ?? combo.SelectedItem;
            }

            internal string atf(string key)
            {
                if (!fields.TryGetValue(key, out Control control)) return string.Empty;
                if (control is TextBox box) return box.Text ?? string.Empty;
                if (control is ComboBox combo) return combo.SelectedItem is BrisaRaCurrencyRate rate ? rate.Code : combo.SelectedItem?.ToString() ?? combo.Text ?? string.Empty;
                return string.Empty;
            }

            // Recalculates through the dialog, then keeps the state that "reset" restores for the same source size.
            internal void ats(string action)
            {
                recalculate?.Invoke(action);
                try
                {
                    Dictionary<string, string> state = fields.Keys.ToDictionary(key => key, atf);
                    if (info != null) state["Info"] = info.Text;
                    if (quote != null) state["Quotation"] = quote.Text;
                    state["QuantityManual"] = quantityManuallyEdited ? "1" : "0";
                    Directory.CreateDirectory(atb._dataDirectory);
                    File.WriteAllText(statePath, new JavaScriptSerializer().Serialize(state));
                }
                catch { }
            }

            internal Dictionary<string, string> atn()
            {
                try
                {
                    if (File.Exists(defaultsPath))
                        return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(defaultsPath)) ?? new Dictionary<string, string>();
                }
                catch { }
                return new Dictionary<string, string>();
            }

            internal string atj(string currencyKey)
            {
                return currencyKey != null && atn().TryGetValue(currencyKey, out string code) ? code : null;
            }

            internal void atp(string key, string caption, string currencyKey)
            {
                var state = new DefaultValueEditorState { owner = this, key = key, currencyKey = currencyKey };
                state.input = DialogTextBox(atn().TryGetValue(key, out string saved) ? saved : atf(key));
                state.input.Margin = new Thickness(12, 6, 12, 6);
                var content = new StackPanel();
                content.Children.Add(new TextBlock { Text = caption + " varsayılan değeri", FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 14, 12, 2), TextWrapping = TextWrapping.Wrap });
                content.Children.Add(state.input);
                if (currencyKey != null)
                {
                    state.currencyInput = new ComboBox { ItemsSource = currencies, DisplayMemberPath = "Code", Height = 32, Margin = new Thickness(12, 0, 12, 6) };
                    state.currencyInput.SelectedItem = currencies.FirstOrDefault(state.IsSavedCurrency) ?? (fields.TryGetValue(currencyKey, out Control current) ? (current as ComboBox)?.SelectedItem : null);
                    content.Children.Add(state.currencyInput);
                }
                Button save = LabelFormButton("Kaydet", 38);
                save.IsDefault = true;
                save.Click += state.OnSaveClicked;
                Button cancel = LabelFormButton("İptal", 38);
                cancel.IsCancel = true;
                cancel.Click += state.OnCancelClicked;
                var buttons = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(6, 0, 6, 8) };
                buttons.Children.Add(cancel);
                buttons.Children.Add(save);
                content.Children.Add(buttons);
                state.editor = new Window { Title = "Varsayılan Değer · " + caption, Width = 360, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = content };
                state.editor.Loaded += state.OnEditorLoaded;
                atb.PrepareModernWindow(state.editor);
                state.editor.ShowDialog();
            }
        }

        private sealed class DefaultValueEditorState
        {
            public string currencyKey;

            public Window editor;

            public TextBox input;

            public string key;

            public ComboBox currencyInput;

            public go owner;

            internal bool IsSavedCurrency(BrisaRaCurrencyRate x)
            {
                return string.Equals(x.Code, owner.atj(currencyKey), StringComparison.OrdinalIgnoreCase);
            }

            internal void OnCancelClicked(
                object s,
                RoutedEventArgs args
            )
            {
                editor.DialogResult = false;
            }

            internal void OnSaveClicked(
                object s,
                RoutedEventArgs args
            )
            {
                if (!TryDouble(input.Text, out double value) || double.IsNaN(value) || double.IsInfinity(value) || value < 0 || key == "Thickness" && value <= 0)
                {
                    CorelHost.Message("Geçerli bir sayı giriniz.", "Varsayılan Değer", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                string invariant = value.ToString("0.###", CultureInfo.CurrentCulture);
                var values = owner.atn();
                values[key] = invariant;
                if (currencyKey != null)
                {
                    var currency = currencyInput.SelectedItem as BrisaRaCurrencyRate;
                    if (currency != null)
                    {
                        values[currencyKey] = currency.Code;
                        ((ComboBox)owner.fields[currencyKey]).SelectedItem = currency;
                    }
                }
                Directory.CreateDirectory(owner.atb._dataDirectory);
                File.WriteAllText(owner.defaultsPath, new JavaScriptSerializer().Serialize(values));
                owner.atg(key, invariant);
                editor.DialogResult = true;
            }

            internal void OnEditorLoaded(
                object s,
                RoutedEventArgs args
            )
            {
                input.Focus();
                Keyboard.Focus(input);
                input.SelectAll();
            }
        }
    }
}
