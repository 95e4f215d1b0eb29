/*
 * Drives the screenshot windows in process under NUnit, with no real mouse or keyboard. Input is
 * simulated by invoking the controls' protected On… methods through reflection, which runs
 * whatever handlers the program joined to them. Modal dialogs are answered by a timer that ticks
 * inside their own message loop. The clipboard check pastes through xclip in another process.
 * After each test, every window that is still open is closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using NUnit.Framework;

namespace SaaS.OfficialWebSite.Screenshot.Tests
{
    /// <summary>One test a job, raising the handlers that the program joins to its controls.</summary>
    [TestFixture]
    public class ScreenshotTests
    {
        [TearDown]
        public void CloseWindows()
        {
            // ToList takes a snapshot first, because closing a form removes it from
            // Application.OpenForms while the loop is still running; without this, leftover pins
            // would also inflate the pin counts of later tests.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                form.Close();
        }

        /// <summary>Raises a control's protected On… method, and so the handlers joined to it.</summary>
        private static void Raise(Control control, string method, EventArgs e)
        {
            // Picks the overload whose single parameter has the argument's runtime type, such as
            // OnMouseDown(MouseEventArgs); a misspelt name makes GetMethod return null, so Invoke
            // then throws NullReferenceException.
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null)
                .Invoke(control, new object[] { e });
        }

        private static MouseEventArgs Mouse(MouseButtons button, int x, int y)
        {
            // One click and no wheel delta; x and y are read in the receiving control's client
            // coordinates.
            return new MouseEventArgs(button, 1, x, y, 0);
        }

        private static PinnedImageForm Pin(Bitmap image, Point? location = null)
        {
            var pin = new PinnedImageForm(image, location);
            pin.Show();
            // Lets the new window handle its pending messages before the test reads its size,
            // location or controls.
            Application.DoEvents();
            return pin;
        }

        /// <summary>A 30x20 picture with one red pixel at (3, 4).</summary>
        private static Bitmap Picture()
        {
            var image = new Bitmap(30, 20);
            image.SetPixel(3, 4, Color.Red);
            return image;
        }

        private static void AssertIsPicture(Image image)
        {
            Assert.That(image.Size, Is.EqualTo(new Size(30, 20)));
            // ToArgb compares only the colour values, because Color equality also compares names
            // and a pixel read back is never the named Red.
            Assert.That(((Bitmap)image).GetPixel(3, 4).ToArgb(), Is.EqualTo(Color.Red.ToArgb()));
        }

        private static void ClickItem(PinnedImageForm pin, string text)
        {
            // Matches on the visible item text, so renaming an item breaks this lookup, and First
            // throws when nothing matches.
            pin.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick();
        }

        /// <summary>
        /// Answers the modal dialogs that open next, one step each, from a timer whose Tick runs
        /// inside the dialog's own message loop.
        /// </summary>
        private static void Answer(params Action<Form>[] steps)
        {
            var queue = new Queue<Action<Form>>(steps);
            var answered = new HashSet<Form>();
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // The newest unanswered modal form comes first, so an error box raised from within
                // the save dialog is found after that dialog's own step.
                var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && !answered.Contains(f));
                // No dialog has opened yet, so the timer waits for the next tick.
                if (dialog == null) return;
                answered.Add(dialog);
                queue.Dequeue()(dialog);
                // Disposing the timer stops it once the last step has run; a step left over would
                // stay queued.
                if (queue.Count == 0) timer.Dispose();
            };
            timer.Start();
        }

        /// <summary>Types a path into the save dialog's file name box and presses its Save button.</summary>
        private static Action<Form> SaveAs(string path)
        {
            return dialog =>
            {
                // The file name box is the combo box still holding the suggested .png name, and
                // the path overwrites it.
                dialog.Controls.OfType<ComboBox>().First(c => c.Text.EndsWith(".png")).Text = path;
                dialog.AcceptButton.PerformClick();
            };
        }

        [Test]
        public void CaptureButtonPinsTheScreenUnderTheCursor()
        {
            var main = new Form1();
            main.Show();
            var button = (Button)main.Controls[0];
            // Two clicks should give two separate pins, each holding its own capture.
            button.PerformClick();
            button.PerformClick();

            var pins = Application.OpenForms.OfType<PinnedImageForm>().ToList();
            var screen = Screen.FromPoint(Cursor.Position).Bounds.Size;
            var picture = (Bitmap)((PictureBox)pins[0].Controls[0]).Image;
            Assert.That(pins.Count, Is.EqualTo(2));
            Assert.That(picture.Size, Is.EqualTo(screen));
            Assert.That(picture.GetPixel(0, 0).A, Is.EqualTo(255), "a captured screen is opaque");
            // The pin's client area is its picture plus 4 pixels in each direction.
            Assert.That(pins[0].ClientSize, Is.EqualTo(screen + new Size(4, 4)));
        }

        [Test]
        public void PinCentresInTheWorkAreaUnderTheCursorOrStandsAtItsLocation()
        {
            var centred = Pin(new Bitmap(800, 600));
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            Assert.That(centred.ClientSize, Is.EqualTo(new Size(804, 604)));
            // For a 1920x1040 work area at the origin, the expected location is ((1920-804)/2,
            // (1040-604)/2) = (558, 218).
            Assert.That(centred.Location, Is.EqualTo(new Point(area.Left + (area.Width - 804) / 2, area.Top + (area.Height - 604) / 2)));
            Assert.That(Pin(new Bitmap(800, 600), new Point(30, 40)).Location, Is.EqualTo(new Point(30, 40)));
        }

        [Test]
        public void LeftDragOnThePictureMovesThePinAndRightPressDoesNot()
        {
            var pin = Pin(Picture(), new Point(100, 100));
            var picture = pin.Controls[0];
            // A right press followed by a move must leave the pin where it is.
            Raise(picture, "OnMouseDown", Mouse(MouseButtons.Right, 10, 10));
            Raise(picture, "OnMouseMove", Mouse(MouseButtons.Right, 60, 40));
            Assert.That(pin.Location, Is.EqualTo(new Point(100, 100)));

            Raise(picture, "OnMouseDown", Mouse(MouseButtons.Left, 10, 10));
            Raise(picture, "OnMouseMove", Mouse(MouseButtons.Left, 60, 40));
            Raise(picture, "OnMouseUp", Mouse(MouseButtons.Left, 60, 40));
            // The drag from (10,10) to (60,40) shifts the pin by (50,30), so it moves from
            // (100,100) to (150,130).
            Assert.That(pin.Location, Is.EqualTo(new Point(150, 130)));
        }

        [Test]
        public void EdgesResizeWithTheImageRatioUntilCaptureIsLost()
        {
            var pin = Pin(new Bitmap(800, 200), new Point(0, 0));
            var zones = new Dictionary<Point, Cursor>
            {
                [new Point(0, 0)] = Cursors.SizeNWSE,
                [new Point(803, 0)] = Cursors.SizeNESW,
                [new Point(8, 100)] = Cursors.SizeWE,
                [new Point(400, 196)] = Cursors.SizeNS,
                [new Point(9, 100)] = Cursors.SizeAll
            };
            foreach (var zone in zones)
            {
                // A move with no button pressed only sets the cursor; x 8 still counts as the left
                // edge, while x 9 falls in the area used for moving.
                Raise(pin, "OnMouseMove", Mouse(MouseButtons.None, zone.Key.X, zone.Key.Y));
                Assert.That(pin.Cursor, Is.EqualTo(zone.Value), zone.Key.ToString());
            }

            Raise(pin, "OnMouseDown", Mouse(MouseButtons.Left, 800, 100));
            Raise(pin, "OnMouseMove", Mouse(MouseButtons.Left, 900, 100));
            // Dragging the right edge 100 pixels widens the picture to 900, and the pin stays 4
            // pixels larger than its picture in each direction.
            Assert.That(pin.Size, Is.EqualTo(new Size(904, 226)));
            Assert.That(pin.Controls[0].Size, Is.EqualTo(new Size(900, 222)));
            Raise(pin, "OnMouseMove", Mouse(MouseButtons.Left, 100, 100));
            Assert.That(pin.Size, Is.EqualTo(new Size(104, 100)), "100 is the smallest height");

            pin.Capture = false;
            // Losing mouse capture has to end the resize, or later moves would keep changing the
            // size.
            Raise(pin, "OnMouseCaptureChanged", EventArgs.Empty);
            Raise(pin, "OnMouseMove", Mouse(MouseButtons.Left, 100, 50));
            Raise(pin, "OnMouseMove", Mouse(MouseButtons.Left, 300, 50));
            Assert.That(pin.Size, Is.EqualTo(new Size(104, 100)), "the resize ended");

            // The left edge and the top left corner keep the opposite edges still as they grow.
            var moved = Pin(new Bitmap(800, 200), new Point(300, 300));
            Raise(moved, "OnMouseDown", Mouse(MouseButtons.Left, 0, 100));
            Raise(moved, "OnMouseMove", Mouse(MouseButtons.Left, -50, 100));
            // Coordinates are relative to the pin, which has already moved 50 pixels left, so the
            // same point drags it another 50: X goes from 300 to 200 and the width from 804 to
            // 904.
            Raise(moved, "OnMouseMove", Mouse(MouseButtons.Left, -50, 100));
            Raise(moved, "OnMouseUp", Mouse(MouseButtons.Left, -50, 100));
            Assert.That(moved.Bounds, Is.EqualTo(new Rectangle(200, 300, 904, 226)));
            Raise(moved, "OnMouseDown", Mouse(MouseButtons.Left, 0, 0));
            Raise(moved, "OnMouseMove", Mouse(MouseButtons.Left, -96, 0));
            Raise(moved, "OnMouseMove", Mouse(MouseButtons.Left, -100, 24));
            // The right and bottom edges stay fixed: 4+1100 = 200+904 = 1104 and 251+275 = 300+226
            // = 526.
            Assert.That(moved.Bounds, Is.EqualTo(new Rectangle(4, 251, 1100, 275)));
        }

        [Test]
        public void SaveWritesThePngAndReportsAnUnwritablePath()
        {
            var pin = Pin(Picture());
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            Answer(SaveAs(path));
            ClickItem(pin, "保存");
            // The Bitmap holds the file open until it is disposed, so the delete only works after
            // this using block.
            using (var saved = new Bitmap(path))
            {
                Assert.That(saved.RawFormat, Is.EqualTo(ImageFormat.Png));
                AssertIsPicture(saved);
            }
            File.Delete(path);

            string message = null;
            // The save dialog receives a path under /proc, where the write fails; the message box
            // that follows has its text read and is then dismissed.
            Answer(SaveAs("/proc/pin.png"), box =>
            {
                message = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.AcceptButton.PerformClick();
            });
            ClickItem(pin, "保存");
            Assert.That(message, Does.StartWith("保存失败："));
            // A failed save must leave the pin open.
            Assert.That(pin.IsDisposed, Is.False);
        }

        [Test]
        public void CopyLeavesAnIntactPictureOnTheClipboard()
        {
            var pin = Pin(Picture());
            ClickItem(pin, "复制");
            Application.DoEvents();

            // Another program pastes after the pin has disposed its clone; Mono answers with the
            // serialized bitmap.
            var paste = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard -t BITMAP -o")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            var pasted = new MemoryStream();
            var reading = paste.StandardOutput.BaseStream.CopyToAsync(pasted);
            // This process owns the clipboard and must answer the paste from its message loop, so
            // the loop keeps pumping while the output is read in the background; blocking here
            // would stall the paste.
            while (!paste.WaitForExit(10))
                Application.DoEvents();
            reading.Wait();
            pasted.Position = 0;
            AssertIsPicture((Image)new BinaryFormatter().Deserialize(pasted));
            // The pin's own picture is unchanged, so the copy did not hand over or dispose the
            // pin's bitmap.
            AssertIsPicture(((PictureBox)pin.Controls[0]).Image);
        }

        [Test]
        public void EscDoubleClickAndCloseItemEachCloseThePinAndDisposeItsImage()
        {
            var closers = new Action<PinnedImageForm>[]
            {
                pin => Raise(pin, "OnKeyDown", new KeyEventArgs(Keys.Escape)),
                pin => Raise(pin.Controls[0], "OnDoubleClick", EventArgs.Empty),
                pin => ClickItem(pin, "关闭")
            };
            foreach (var close in closers)
            {
                var image = Picture();
                var pin = Pin(image);
                close(pin);
                Assert.That(pin.IsDisposed, Is.True);
                // A disposed bitmap throws ArgumentException when read, which shows that closing
                // the pin released the image it was given.
                Assert.Throws<ArgumentException>(() => image.GetPixel(0, 0));
            }
        }
    }
}
