using System.Drawing;

namespace SaaS.OfficialWebSite.Screenshot
{
    /// <summary>截图工具的颜色与字体</summary>
    internal static class ScreenshotTheme
    {
        /// <summary>强调色 - 贴图边框</summary>
        public static readonly Color Accent = Color.FromArgb(0, 120, 215);

        /// <summary>卡片底色 - 图片背后</summary>
        public static readonly Color SurfaceCard = Color.White;

        /// <summary>A new UI font on each call; the caller owns it.</summary>
        public static Font CreateUiFont()
        {
            return new Font("Microsoft YaHei UI", 9F);
        }
    }
}
