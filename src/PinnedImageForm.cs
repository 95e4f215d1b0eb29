/*
 * Shows a captured bitmap in a borderless, topmost window that the user can move, resize at its
 * edges, save, copy or close. A zoomed PictureBox draws the bitmap, inset by BorderWidth, so the
 * form's accent back colour shows as a thin frame around it. The PictureBox's mouse events handle
 * dragging. Resizing runs through the form's own mouse overrides, which only receive points not
 * covered by the PictureBox. Both paths share _dragOffset: while dragging it is a screen-to-window
 * offset, and while resizing it is a reference point in client coordinates.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SaaS.OfficialWebSite.Screenshot
{
    /// <summary>贴图窗口 - 带右键菜单的置顶图片窗口，用于快速参考</summary>
    internal sealed class PinnedImageForm : Form
    {
        /// <summary>
        /// Width of the accent frame on each side of the PictureBox, used for the initial layout
        /// and again whenever ResizeWindow refits the PictureBox.
        /// </summary>
        private const int BorderWidth = 2;
        /// <summary>
        /// Distance in pixels from any client edge within which GetResizeCursor and OnMouseDown
        /// treat a point as an edge or corner grab.
        /// </summary>
        private const int ResizeBorder = 8;

        /// <summary>
        /// Its Width and Height also give the aspect ratio that ResizeWindow keeps.
        /// </summary>
        private readonly Bitmap _image;
        private readonly PictureBox _pictureBox;
        private readonly ContextMenuStrip _contextMenu;

        // 拖动状态
        private Point _dragOffset;
        /// <summary>
        /// True from a left press on the PictureBox until the next release; while it is set, the
        /// form's OnMouseMove ignores input.
        /// </summary>
        private bool _dragging;
        private bool _resizing;
        private bool _resizeLeft;
        private bool _resizeTop;
        /// <summary>
        /// The cursor chosen for the grabbed edge; ResizeWindow compares it by reference against
        /// the stock Cursors to decide whether width or height drives the new size.
        /// </summary>
        private Cursor _resizeCursor;

        /// <summary>
        /// When location is given, it is the window's top-left corner in screen coordinates;
        /// otherwise the window is centred in the working area of the screen under the cursor.
        /// </summary>
        public PinnedImageForm(Bitmap image, Point? location = null)
        {
            _image = image ?? throw new ArgumentNullException(nameof(image));

            // 窗口样式 - 无边框置顶
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = ScreenshotTheme.Accent;
            // KeyPreview lets OnKeyDown see Escape even while the PictureBox has focus.
            KeyPreview = true;
            DoubleBuffered = true;

            // 计算窗口大小含边框
            int w = _image.Width;
            int h = _image.Height;
            int totalW = w + BorderWidth * 2;
            int totalH = h + BorderWidth * 2;
            // With no border style, the window's outer size equals this client size; for example,
            // a 400x200 image gives a 404x204 window.
            ClientSize = new Size(totalW, totalH);

            // 定位
            if (location.HasValue)
            {
                Location = location.Value;
            }
            else
            {
                var screen = ScreenCaptureHelper.GetScreenAtCursor().WorkingArea;
                // Width and Height already reflect the ClientSize set above, so the whole framed
                // window is centred.
                Location = new Point(screen.Left + (screen.Width - Width) / 2,
                                     screen.Top + (screen.Height - Height) / 2);
            }

            // PictureBox - 内部留 2px 边框显示 Accent 颜色
            _pictureBox = new PictureBox
            {
                Location = new Point(BorderWidth, BorderWidth),
                Size = new Size(w, h),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = _image,
                BackColor = ScreenshotTheme.SurfaceCard,
                Cursor = Cursors.SizeAll
            };
            // The PictureBox covers all of the client area except the frame, so its events, not
            // the form's, drive moving the window.
            _pictureBox.MouseDown += OnDragMouseDown;
            _pictureBox.MouseMove += OnDragMouseMove;
            _pictureBox.MouseUp += OnDragMouseUp;
            _pictureBox.DoubleClick += (s, e) => Close();

            // 右键菜单
            _contextMenu = BuildContextMenu();
            _pictureBox.ContextMenuStrip = _contextMenu;
            ContextMenuStrip = _contextMenu;

            Controls.Add(_pictureBox);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Switching TopMost off and back on after the window is shown reapplies the topmost
            // z-order to the now-visible window.
            BringToFront();
            // 确保真正置顶
            TopMost = false;
            TopMost = true;
        }

        private ContextMenuStrip BuildContextMenu()
        {
            // The font created here is disposed in Dispose together with the menu.
            var menu = new ContextMenuStrip
            {
                Font = ScreenshotTheme.CreateUiFont()
            };

            menu.Items.Add("保存", null, OnMenuSave);
            menu.Items.Add("复制", null, OnMenuCopy);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("关闭", null, (s, e) => Close());

            return menu;
        }

        private void OnMenuSave(object sender, EventArgs e)
        {
            try
            {
                // Exceptions from the save routine are shown in a modal error box instead of
                // escaping the menu click.
                ScreenshotImageActions.Save(_image, this);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "保存失败：" + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnMenuCopy(object sender, EventArgs e)
        {
            try
            {
                // The clone is passed on and disposed right after the call, so _image itself never
                // reaches the clipboard routine and stays usable.
                using (var clone = (Bitmap)_image.Clone())
                    ScreenshotImageActions.CopyToClipboard(clone);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "复制失败：" + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape) Close();
        }

        /// <summary>
        /// The form owns the context menu, its font and the image given to the constructor.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _contextMenu?.Dispose();
                _contextMenu?.Font.Dispose();
                _image?.Dispose();
                // Detaching the bitmap keeps the PictureBox from painting or holding the image
                // disposed just above.
                _pictureBox.Image = null;
            }
            base.Dispose(disposing);
        }

        // === 拖动逻辑 ===

        private void OnDragMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            _dragging = true;
            var pb = (Control)sender;
            // The stored offset is the press point in screen coordinates minus the window's
            // top-left; for example, a press at screen (500,300) on a window at (450,280) stores
            // (50,20).
            _dragOffset = pb.PointToScreen(e.Location);
            _dragOffset = new Point(_dragOffset.X - Left, _dragOffset.Y - Top);
            // Capture keeps move and up events coming to the PictureBox even if the cursor leaves
            // it during a fast drag.
            pb.Capture = true;
        }

        private void OnDragMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            var pb = (Control)sender;
            var pt = pb.PointToScreen(e.Location);
            // Subtracting the offset keeps the grabbed pixel under the cursor: with offset
            // (50,20), a cursor at (600,350) places the window at (550,330).
            Location = new Point(pt.X - _dragOffset.X, pt.Y - _dragOffset.Y);
        }

        private void OnDragMouseUp(object sender, MouseEventArgs e)
        {
            _dragging = false;
            ((Control)sender).Capture = false;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging) return;

            if (_resizing && _resizeCursor != null)
            {
                // Once a resize has started, every move event resizes the window rather than
                // updating the hover cursor.
                ResizeWindow(e.Location);
                return;
            }

            // Hovering only sets and remembers the cursor; the resize itself begins in
            // OnMouseDown.
            var cursor = GetResizeCursor(e.Location);
            if (cursor != null)
            {
                Cursor = cursor;
                _resizeCursor = cursor;
            }
            else
            {
                Cursor = _pictureBox.ClientRectangle.Contains(e.Location) ? Cursors.SizeAll : Cursors.Default;
                _resizeCursor = null;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;

            var cursor = GetResizeCursor(e.Location);
            if (cursor != null)
            {
                _resizing = true;
                _resizeCursor = cursor;
                // Here _dragOffset is reused as the resize reference point in client coordinates,
                // not as a drag offset.
                _dragOffset = e.Location;
                // A left or top grab keeps the opposite edge in place, so moving away from the
                // window grows it.
                _resizeLeft = e.X <= ResizeBorder;
                _resizeTop = e.Y <= ResizeBorder;
                Capture = true;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Any button release ends a resize.
            _resizing = false;
            _resizeCursor = null;
            Capture = false;
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // Losing capture without a mouse-up also ends the resize, so later moves do not keep
            // resizing.
            if (!Capture)
            {
                _resizing = false;
                _resizeCursor = null;
            }
        }

        private Cursor GetResizeCursor(Point clientPoint)
        {
            bool left = clientPoint.X <= ResizeBorder;
            bool right = clientPoint.X >= ClientSize.Width - ResizeBorder;
            bool top = clientPoint.Y <= ResizeBorder;
            bool bottom = clientPoint.Y >= ClientSize.Height - ResizeBorder;

            // Corners are tested first, so a point near two edges gets a diagonal cursor; in a
            // 404x204 client area, (3,200) is both left and bottom and returns SizeNESW.
            if (left && top) return Cursors.SizeNWSE;
            if (right && bottom) return Cursors.SizeNWSE;
            if (right && top) return Cursors.SizeNESW;
            if (left && bottom) return Cursors.SizeNESW;
            if (left || right) return Cursors.SizeWE;
            if (top || bottom) return Cursors.SizeNS;

            // Null means the point lies outside every edge band.
            return null;
        }

        private void ResizeWindow(Point currentMouse)
        {
            if (_resizeCursor == null) return;

            const int minWidth = 100;
            const int minHeight = 100;
            var deltaX = currentMouse.X - _dragOffset.X;
            var deltaY = currentMouse.Y - _dragOffset.Y;
            if (_resizeLeft) deltaX = -deltaX;
            if (_resizeTop) deltaY = -deltaY;
            // In each branch, one dimension is derived from the other using the image's aspect
            // ratio, so the window keeps the image's proportions except where the 100-pixel
            // minimums apply.
            var aspectRatio = (double)_image.Width / _image.Height;

            var newWidth = Width;
            var newHeight = Height;
            var newLeft = Location.X;
            var newTop = Location.Y;

            if (_resizeCursor == Cursors.SizeWE)
            {
                // For example, with a 400x200 image (ratio 2) in a 404-wide window, dragging the
                // right edge 50 pixels gives newWidth 454 and newHeight (int)(454/2) = 227.
                newWidth = Math.Max(minWidth, Width + deltaX);
                newHeight = Math.Max(minHeight, (int)(newWidth / aspectRatio));
            }
            else if (_resizeCursor == Cursors.SizeNS)
            {
                newHeight = Math.Max(minHeight, Height + deltaY);
                newWidth = Math.Max(minWidth, (int)(newHeight * aspectRatio));
            }
            else if (_resizeCursor == Cursors.SizeNWSE)
            {
                // Both corner branches are driven by horizontal movement only; deltaY is not used
                // in them.
                newWidth = Math.Max(minWidth, Width + deltaX);
                newHeight = Math.Max(minHeight, (int)(newWidth / aspectRatio));
            }
            else if (_resizeCursor == Cursors.SizeNESW)
            {
                newWidth = Math.Max(minWidth, Width + deltaX);
                newHeight = Math.Max(minHeight, (int)(newWidth / aspectRatio));
            }

            if (_resizeLeft)
            {
                // This keeps the right edge fixed: a left grab that widens the window from 404 to
                // 434 moves the left edge 30 pixels to the left.
                newLeft = Location.X + Width - newWidth;
            }
            if (_resizeTop)
            {
                newTop = Location.Y + Height - newHeight;
            }

            var shift = new Size(newLeft - Location.X, newTop - Location.Y);
            Size = new Size(newWidth, newHeight);
            Location = new Point(newLeft, newTop);
            // The PictureBox is refitted inside the frame so the accent border stays BorderWidth
            // wide after every resize.
            _pictureBox.Size = new Size(ClientSize.Width - BorderWidth * 2, ClientSize.Height - BorderWidth * 2);
            // Moving the reference point makes each event apply only the movement since the
            // previous one; it is kept in the moved window's client coordinates.
            _dragOffset = currentMouse - shift;
        }
    }
}
