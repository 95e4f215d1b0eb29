/*
 * Shows a small window filled by one button; each click captures the whole screen under the mouse
 * pointer and opens that bitmap in a new pinned window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SaaS.OfficialWebSite.Screenshot
{
    /// <summary>主窗口 - 点击截图，把光标所在屏幕贴到新窗口</summary>
    internal sealed class Form1 : Form
    {
        public Form1()
        {
            Text = "截图";
            ClientSize = new Size(200, 60);
            var captureButton = new Button
            {
                Text = "截图",
                Dock = DockStyle.Fill
            };
            captureButton.Click += OnCaptureClick;
            Controls.Add(captureButton);
        }

        private void OnCaptureClick(object sender, EventArgs e)
        {
            // No using here: the bitmap is handed to the pin, which disposes it when the pin
            // closes.
            var image = ScreenCaptureHelper.CaptureScreen(ScreenCaptureHelper.GetScreenAtCursor());
            new PinnedImageForm(image).Show();
        }
    }
}
