using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VallaBex.Addin
{
    /// <summary>
    /// Esc diyaloğu kapatır. Taslak bildiren geri çağırım boş olmayan bir metin döndürürse önce sorulur.
    /// </summary>
    internal static class ModalEscapeGuard
    {
        public static void Attach(Window window, Func<string> draftState)
        {
            if (window == null) return;
            // KeyDown (not Preview): an open combo box or date picker closes its popup on Esc first and marks it handled.
            window.KeyDown += (sender, e) =>
            {
                if (e.Key != Key.Escape || e.Handled) return;
                e.Handled = true;
                string draft = draftState?.Invoke();
                if (!string.IsNullOrWhiteSpace(draft)
                    && CorelHost.Message(draft + "\n\nKaydetmeden kapatılsın mı?", window.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
                window.Close();
            };
        }
    }

    /// <summary>
    /// Diyalogdaki bir metin kutusu odak aldığında tüm metni seçer; fareyle tıklanınca da seçim korunur.
    /// </summary>
    internal static class ModalTextSelectionBehavior
    {
        public static void Attach(Window window)
        {
            if (window == null) return;
            window.AddHandler(UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((sender, e) =>
            {
                if (e.OriginalSource is TextBox box) box.SelectAll();
            }), true);
            window.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((sender, e) =>
            {
                TextBox box = FindTextBox(e.OriginalSource as DependencyObject);
                if (box == null || box.IsKeyboardFocusWithin) return;
                box.Focus();
                e.Handled = true;
            }), true);
        }

        private static TextBox FindTextBox(DependencyObject source)
        {
            while (source != null && !(source is TextBox))
                source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
            return source as TextBox;
        }
    }
}
