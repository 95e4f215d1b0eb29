using System.Drawing;
using System.Windows.Forms;

namespace SaaS.OfficialWebSite.Screenshot
{
    /// <summary>屏幕截取</summary>
    internal static class ScreenCaptureHelper
    {
        /// <summary>The screen that holds the mouse pointer.</summary>
        public static Screen GetScreenAtCursor()
        {
            return Screen.FromPoint(Cursor.Position);
        }

        /// <summary>A new bitmap of the screen's bounds; the caller owns it.</summary>
        public static Bitmap CaptureScreen(Screen screen)
        {
            var bounds = screen.Bounds;
            var bitmap = new Bitmap(bounds.Width, bounds.Height);
            using (var g = Graphics.FromImage(bitmap))
                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            return bitmap;
        }
    }
}
