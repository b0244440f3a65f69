using System.Drawing;
using System.Windows.Forms;

namespace VallaBex.Addin
{
    /// <summary>
    /// Ekran damlalığı: ekranın anlık görüntüsünü tam ekran, en üstte duran bir pencerede
    /// gösterir; tıklanan pikselin rengini 0xRRGGBB olarak döndürür, Esc'de null.
    /// UI iş parçacığında modal çalışır.
    /// </summary>
    internal static class ScreenColorPicker
    {
        public static int? Pick()
        {
            Rectangle bounds = SystemInformation.VirtualScreen;
            using (var screen = new Bitmap(bounds.Width, bounds.Height))
            {
                using (Graphics graphics = Graphics.FromImage(screen))
                {
                    graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                }

                int? picked = null;
                using (var overlay = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    StartPosition = FormStartPosition.Manual,
                    Bounds = bounds,
                    TopMost = true,
                    ShowInTaskbar = false,
                    KeyPreview = true,
                    Cursor = Cursors.Cross,
                    BackgroundImage = screen,
                    BackgroundImageLayout = ImageLayout.None,
                })
                {
                    overlay.KeyDown += (s, e) =>
                    {
                        if (e.KeyCode == Keys.Escape) overlay.Close();
                    };
                    overlay.MouseDown += (s, e) =>
                    {
                        if (e.Button != MouseButtons.Left) return;
                        if (e.X >= 0 && e.Y >= 0 && e.X < screen.Width && e.Y < screen.Height)
                        {
                            Color color = screen.GetPixel(e.X, e.Y);
                            picked = (color.R << 16) | (color.G << 8) | color.B;
                        }
                        overlay.Close();
                    };
                    overlay.Shown += (s, e) => overlay.Activate();
                    overlay.ShowDialog();
                }
                return picked;
            }
        }
    }
}
