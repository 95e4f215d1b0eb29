using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace SaaS.OfficialWebSite.Screenshot
{
    /// <summary>图片的保存与复制</summary>
    internal static class ScreenshotImageActions
    {
        /// <summary>Asks for a path and writes the image there as PNG; Cancel writes nothing.</summary>
        public static void Save(Image image, IWin32Window owner)
        {
            using (var dialog = new SaveFileDialog
            {
                Filter = "PNG 图片|*.png",
                DefaultExt = "png",
                FileName = "截图_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png"
            })
            {
                if (dialog.ShowDialog(owner) == DialogResult.OK)
                    image.Save(dialog.FileName, ImageFormat.Png);
            }
        }

        /// <summary>
        /// The clipboard gets its own copy, since it may read the bitmap only when a paste asks,
        /// after the caller has disposed the one it passed.
        /// </summary>
        public static void CopyToClipboard(Image image)
        {
            Clipboard.SetImage(new Bitmap(image));
        }
    }
}
