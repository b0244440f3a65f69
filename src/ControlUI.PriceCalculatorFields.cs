using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace VallaBex.Addin
{
    public partial class ControlUI : UserControl
    {
        private sealed class DefaultCaptionState
        {
            public string key;
            public string caption;
            public string currencyKey;
            public go owner;

            internal void OnCaptionClicked(
                object s,
                MouseButtonEventArgs args
            )
            {
                owner.atp(key, caption, string.IsNullOrEmpty(currencyKey) ? null : currencyKey);
                args.Handled = true;
            }
        }

        private sealed class FieldChangeState
        {
            public string changedKey;
            public Action changed;
            public go owner;

            internal void OnFieldChanged()
            {
                if (owner.updating) return;
                if (changedKey == "Quantity") owner.quantityManuallyEdited = true;
                string action = changedKey == "Heads" ? "automatic" : changedKey == "Length" ? "rows" : new string[] { "Width", "Height", "Columns", "Rows", "Gap", "Margin", "Film" }.Contains(changedKey) ? "counts" : "values";
                owner.ats(action);
            }

            internal void OnTextChanged(
                object s,
                TextChangedEventArgs args
            )
            {
                changed();
            }

            internal void OnSelectionChanged(
                object s,
                SelectionChangedEventArgs args
            )
            {
                changed();
            }

            internal void OnEditableTextChanged(
                object s,
                TextChangedEventArgs args
            )
            {
                changed();
            }

            internal void OnToggled(
                object s,
                RoutedEventArgs args
            )
            {
                changed();
            }
        }
    }
}
