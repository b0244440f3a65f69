/*
 * Keeps checkbox values in memory under caller-given keys, so a rebuilt panel's new CheckBox gets
 * the last value back and then writes later changes into the same store.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace VallaBex.Addin
{
    // ----------------------------------------------------------------------
    // Panel yeniden kurulurken her CheckBox'ın değeri oturumda saklanır ve
    // yeni örneğe geri yüklenir. Anahtar çağıranın verdiği dizedir.
    // ----------------------------------------------------------------------
    internal sealed class SessionCheckBoxState
    {
        private readonly Dictionary<string, bool> _values = new Dictionary<string, bool>();

        internal void RestoreAndTrack(string key, CheckBox checkBox)
        {
            bool remembered;
            // An unseen key leaves the box's own initial value in place.
            if (_values.TryGetValue(key, out remembered))
                checkBox.IsChecked = remembered;

            // A null (indeterminate) IsChecked is stored as false.
            RoutedEventHandler sync = (sender, args) => _values[key] = checkBox.IsChecked == true;
            checkBox.Checked += sync;
            checkBox.Unchecked += sync;
        }
    }
}
