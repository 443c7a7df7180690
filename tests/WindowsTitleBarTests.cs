/*
 * Exercises a real WindowsTitleBar on a shown, borderless 640 by 400 form: each test builds the
 * form through NewForm, attaches and shows it through Attach, then checks what the window system
 * reports. Messages the bar handles for the form itself, such as hit tests, size calculation and
 * DPI changes, reach its private WndProc by reflection through Send, while messages for the button
 * windows go through user32 SendMessage. Pump runs the message loop between steps, for a short
 * fixed time or until a condition holds, because showing, resizing, painting and cross-thread
 * theme changes only land once messages are processed. Painting is checked by sampling screen
 * pixels, and hover by moving the real pointer with xdotool.
 */
namespace TitleBar.Tests
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;
    using Fenvotor.Native;
    using Xunit;

    /// <summary>
    /// Drives a real <see cref="WindowsTitleBar"/> on a shown form, reading and sending what a
    /// Windows test would through user32.
    /// </summary>
    public sealed class WindowsTitleBarTests
    {
        private const int WM_NCCALCSIZE = 0x0083;

        private const int WM_NCHITTEST = 0x0084;

        private const int WM_LBUTTONUP = 0x0202;

        private const int WM_DPICHANGED = 0x02E0;

        private const int GWL_STYLE = -16;

        /// <summary>
        /// Caption, system menu, thick frame, minimise box and maximise box style bits; the test
        /// masks the window style with these and expects every one set even though the form has no
        /// border.
        /// </summary>
        private const int FrameStyles = 0x00C00000 | 0x00080000 | 0x00040000 | 0x00020000 | 0x00010000;

        private static readonly Color LightFill = Color.FromArgb(11, 32, 81);

        private static readonly Color DarkFill = Color.FromArgb(8, 15, 29);

        private static readonly Color CloseHover = Color.FromArgb(196, 43, 28);

        /// <summary>
        /// Looked up by name, so renaming the title bar's WndProc leaves this null and every test
        /// that goes through Send fails.
        /// </summary>
        private static readonly MethodInfo TitleBarWndProc = typeof(WindowsTitleBar).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AttachedFormGetsGutterColourAndFrameStyles(bool attachAfterShow)
        {
            using (Form form = NewForm())
            {
                // The theory covers attaching before the handle exists and attaching after the
                // form is shown; both must reach the same padding, fill and styles.
                if (!attachAfterShow)
                {
                    new WindowsTitleBar(form);
                }

                Show(form);
                if (attachAfterShow)
                {
                    new WindowsTitleBar(form);
                }

                // A 6-pixel gutter on every side is what the later tests rely on: 640 minus 12
                // gives the 628 pixels that Attach passes as the width.
                Assert.Equal(new Padding(6), form.Padding);
                Assert.Equal(LightFill.ToArgb(), form.BackColor.ToArgb());
                Assert.Equal(FrameStyles, GetWindowLong(form.Handle, GWL_STYLE) & FrameStyles);
            }
        }

        [Fact]
        public void NullFormThrows()
        {
            Assert.Throws<ArgumentNullException>(() => new WindowsTitleBar(null));
        }

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 8)]
        public void CalcSizeTrimsTheCaptionAndInsetsByTheBorderWhenMaximised(bool maximised, int inset)
        {
            using (Form form = NewForm())
            {
                WindowsTitleBar titleBar = Attach(form);
                if (maximised)
                {
                    form.WindowState = FormWindowState.Maximized;
                    Pump(() => IsZoomed(form.Handle));
                }

                // 56 bytes holds NCCALCSIZE_PARAMS on 64-bit, three 16-byte rectangles and a
                // pointer; only the first rectangle, the proposed window bounds, is filled and
                // read back.
                IntPtr parameters = Marshal.AllocHGlobal(56);
                try
                {
                    int[] given = { 10, 20, 650, 420 };
                    Marshal.Copy(given, 0, parameters, 4);
                    // Mono hands the subclass the form's answer, such as WVR_REDRAW, to replace.
                    Message calcSize = Message.Create(form.Handle, WM_NCCALCSIZE, (IntPtr)1, parameters);
                    calcSize.Result = (IntPtr)0x0300;
                    Message m = Send(titleBar, calcSize);
                    int[] result = new int[4];
                    Marshal.Copy(parameters, result, 0, 4);
                    // A zero result with the first rectangle kept makes the whole window client
                    // area; when maximised each side moves in by 8, so 10, 20, 650, 420 becomes
                    // 18, 28, 642, 412.
                    Assert.Equal(IntPtr.Zero, m.Result);
                    Assert.Equal(new[] { 10 + inset, 20 + inset, 650 - inset, 420 - inset }, result);
                }
                finally
                {
                    Marshal.FreeHGlobal(parameters);
                }
            }
        }

        [Fact]
        public void MetricsPlaceEachButtonWindowInsideThePadding()
        {
            using (Form form = NewForm())
            {
                WindowsTitleBar titleBar = Attach(form);
                Rectangle client = WindowRect(form.Handle);
                // Each button window sits at the window's left plus the 6-pixel padding plus its
                // start: minimise at 480 spans 40 pixels, snap at 520 spans 50 and close at 570
                // spans 58 to 628, all 40 pixels high.
                Assert.Equal(new Rectangle(client.X + 6 + 480, client.Y + 6, 40, 40), WindowRect(titleBar.MinimiseTargetHandle));
                Assert.Equal(new Rectangle(client.X + 6 + 520, client.Y + 6, 50, 40), WindowRect(titleBar.SnapTargetHandle));
                Assert.Equal(new Rectangle(client.X + 6 + 570, client.Y + 6, 58, 40), WindowRect(titleBar.CloseTargetHandle));
                // A caption height of 0 leaves the buttons at their last height and still shown,
                // as the next two assertions check.
                titleBar.SetTitleBarMetrics(0, 0, 400, 480, 520, 520, 570, 570, 628);
                Pump();
                Assert.Equal(40, WindowRect(titleBar.CloseTargetHandle).Height);
                Assert.True(IsShown(titleBar.CloseTargetHandle));
            }
        }

        [Fact]
        public void ReversedRangeLeavesThatButtonWithNoShownWindow()
        {
            using (Form form = NewForm())
            {
                WindowsTitleBar titleBar = Attach(form);
                // Snap is given 570 to 520, an end before its start, so its window is hidden while
                // the close button keeps its own.
                titleBar.SetTitleBarMetrics(40, 0, 400, 480, 520, 570, 520, 570, 628);
                Pump();
                Assert.False(IsShown(titleBar.SnapTargetHandle));
                Assert.True(IsShown(titleBar.CloseTargetHandle));
            }
        }

        [Fact]
        public void ButtonUnderThePointerIsHighlightedAndTheOthersAreNot()
        {
            using (Form form = NewForm())
            {
                WindowsTitleBar titleBar = Attach(form);
                Rectangle close = WindowRect(titleBar.CloseTargetHandle);
                Rectangle snap = WindowRect(titleBar.SnapTargetHandle);
                // The point (40, 35) lies inside the 58 by 40 close button; sampling 2 pixels in
                // from its corner reads the button's fill.
                MovePointer(close.X + 40, close.Y + 35);
                Pump(() => ScreenColour(close.X + 2, close.Y + 2) == CloseHover.ToArgb());
                Assert.Equal(CloseHover.ToArgb(), ScreenColour(close.X + 2, close.Y + 2));
                Assert.Equal(LightFill.ToArgb(), ScreenColour(snap.X + 2, snap.Y + 2));
                // Moving 400 pixels left and 200 down leaves every button, so the close fill must
                // return to the plain light colour.
                MovePointer(close.X - 400, close.Y + 200);
                Pump(() => ScreenColour(close.X + 2, close.Y + 2) == LightFill.ToArgb());
                Assert.Equal(LightFill.ToArgb(), ScreenColour(close.X + 2, close.Y + 2));
            }
        }

        [Fact]
        public void GlyphIsScaledToTheButton()
        {
            using (Form form = NewForm())
            {
                WindowsTitleBar titleBar = Attach(form);

                // A 92 by 112 button gives scale 2: the minimise line is 20 pixels long, 14
                // pixels below the top of the glyph, so it passes (38, 60) in the button.
                titleBar.SetTitleBarMetrics(112, 0, 400, 400, 492, 520, 570, 570, 628);
                Pump();
                Rectangle minimise = WindowRect(titleBar.MinimiseTargetHandle);
                // In the light theme the glyph is white, so this pixel is white only if the button
                // drew the glyph at twice its size.
                Assert.Equal(Color.White.ToArgb(), ScreenColour(minimise.X + 38, minimise.Y + 60));
            }
        }

        [Theory]
        [InlineData("CloseTargetHandle")]
        [InlineData("MinimiseTargetHandle")]
        [InlineData("SnapTargetHandle")]
        public void ReleaseInsideAButtonCarriesOutItsAction(string button)
        {
            using (Form form = NewForm())
            {
                WindowsTitleBar titleBar = Attach(form);
                IntPtr target = (IntPtr)typeof(WindowsTitleBar).GetProperty(button).GetValue(titleBar);
                // The parameter packs y in the high word and x in the low: (23, 20) lies inside
                // all three default buttons, the smallest being 40 by 40.
                SendMessage(target, WM_LBUTTONUP, IntPtr.Zero, (IntPtr)((20 << 16) | 23));
                // Each action is judged by its outcome: close disposes the form, minimise sets the
                // minimised state and snap maximises the window as IsZoomed reports.
                Func<bool> done = button == "CloseTargetHandle" ? () => form.IsDisposed
                    : button == "MinimiseTargetHandle" ? () => form.WindowState == FormWindowState.Minimized
                    : (Func<bool>)(() => IsZoomed(form.Handle));
                Pump(done);
                Assert.True(done());
            }
        }

        /// <summary>
        /// 58 is one past the close button's last column and 40 one past its last row, so a release
        /// there falls outside and the form stays open.
        /// </summary>
        [Theory]
        [InlineData(58, 20)]
        [InlineData(23, 40)]
        public void ReleaseOutsideTheButtonCancels(int x, int y)
        {
            using (Form form = NewForm())
            {
                WindowsTitleBar titleBar = Attach(form);
                SendMessage(titleBar.CloseTargetHandle, WM_LBUTTONUP, IntPtr.Zero, (IntPtr)((y << 16) | x));
                Pump();
                Assert.False(form.IsDisposed);
            }
        }

        /// <summary>
        /// Expected values are Win32 hit-test codes: 13, 14, 16 and 17 corners, 10 and 11 left and
        /// right, 12 and 15 top and bottom, 20 close, 9 maximise, 8 minimise, 2 caption and 1
        /// client. Points 7 or 8 pixels from an edge still resize, past the 6-pixel padding, yet
        /// the close button wins over the top edge at (610, 7). Inside the padding x is 6 less, so
        /// 570 lands at 564 in snap, 520 at 514 in minimise, and 450 at 444, between the drag band
        /// and the buttons.
        /// </summary>
        [Theory]
        [InlineData(7, 7, 13)]
        [InlineData(632, 5, 14)]
        [InlineData(7, 392, 16)]
        [InlineData(632, 392, 17)]
        [InlineData(7, 200, 10)]
        [InlineData(632, 200, 11)]
        [InlineData(300, 7, 12)]
        [InlineData(300, 392, 15)]
        [InlineData(610, 7, 20)]
        [InlineData(570, 20, 9)]
        [InlineData(520, 20, 8)]
        [InlineData(100, 20, 2)]
        [InlineData(450, 20, 1)]
        [InlineData(300, 200, 1)]
        public void HitTestFindsButtonsEdgesAndTheDragBand(int x, int y, int expected)
        {
            using (Form form = NewForm())
            {
                WindowsTitleBar titleBar = Attach(form);
                Assert.Equal(expected, HitTest(titleBar, form, x, y));
            }
        }

        [Fact]
        public void ReversedDragBandNeverDrags()
        {
            using (Form form = NewForm())
            {
                WindowsTitleBar titleBar = Attach(form);
                // A drag band from 400 to 0 has its end before its start, so the point at 100,
                // which drags with the usual band, answers client.
                titleBar.SetTitleBarMetrics(40, 400, 0, 480, 520, 520, 570, 570, 628);
                Assert.Equal(1, HitTest(titleBar, form, 100, 20));
            }
        }

        [Fact]
        public void MaximisedFormHasNoResizeEdges()
        {
            using (Form form = NewForm())
            {
                WindowsTitleBar titleBar = Attach(form);
                // Maximising drops the padding to zero and turns off the resize edges, so the
                // corner point (2, 2) falls in the caption's drag band instead.
                form.WindowState = FormWindowState.Maximized;
                Pump(() => IsZoomed(form.Handle) && form.Padding == Padding.Empty);
                Assert.Equal(Padding.Empty, form.Padding);
                Assert.Equal(2, HitTest(titleBar, form, 2, 2));
            }
        }

        [Fact]
        public void DpiChangeMakesTheWholeCaptionRowDrag()
        {
            using (Form form = NewForm())
            {
                WindowsTitleBar titleBar = Attach(form);
                // After the DPI message, the point at 450, between the drag band and minimise,
                // answers caption, so the band set by Attach no longer limits dragging.
                Send(titleBar, Message.Create(form.Handle, WM_DPICHANGED, IntPtr.Zero, IntPtr.Zero));
                Assert.Equal(2, HitTest(titleBar, form, 450, 20));
            }
        }

        [Fact]
        public void DarkThemeTurnsTheGutterAndButtonsAndBack()
        {
            using (Form form = NewForm())
            {
                WindowsTitleBar titleBar = Attach(form);
                Rectangle close = WindowRect(titleBar.CloseTargetHandle);
                titleBar.SetDarkTheme(true);
                Pump();
                Assert.Equal(DarkFill.ToArgb(), form.BackColor.ToArgb());
                // The close button's own fill follows the theme as well as the form's gutter.
                Assert.Equal(DarkFill.ToArgb(), ScreenColour(close.X + 2, close.Y + 2));
                titleBar.SetDarkTheme(false);
                // Switching back on the form's thread applies at once, with no pumping.
                Assert.Equal(LightFill.ToArgb(), form.BackColor.ToArgb());
            }
        }

        [Fact]
        public void DarkThemeFromAnotherThreadTakesEffectOncePumped()
        {
            using (Form form = NewForm())
            {
                WindowsTitleBar titleBar = Attach(form);
                Thread other = new Thread(() => titleBar.SetDarkTheme(true));
                other.Start();
                other.Join();
                // Right after the other thread finishes nothing has changed; the change runs on
                // the form's thread only once its messages are pumped.
                Assert.Equal(LightFill.ToArgb(), form.BackColor.ToArgb());
                Pump(() => form.BackColor.ToArgb() == DarkFill.ToArgb());
                Assert.Equal(DarkFill.ToArgb(), form.BackColor.ToArgb());
            }
        }

        [Fact]
        public void DarkThemeBeforeTheHandleChangesNothing()
        {
            using (Form form = NewForm())
            {
                WindowsTitleBar titleBar = new WindowsTitleBar(form);
                titleBar.SetDarkTheme(true);
                Show(form);
                // The theme was set before the handle existed, and the light fill after showing
                // means that call was not kept for later.
                Assert.Equal(LightFill.ToArgb(), form.BackColor.ToArgb());
            }
        }

        /// <summary>
        /// A fixed position and 640 by 400 size keep every coordinate in the tests stable; the
        /// white panel fills the client area as the example's content does.
        /// </summary>
        private static Form NewForm()
        {
            Form form = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(50, 50),
                Size = new Size(640, 400),
            };
            form.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Color.White });
            return form;
        }

        private static void Show(Form form)
        {
            form.Show();
            // Waits until the window really has its 640-pixel width, so rectangles read afterwards
            // are final.
            Pump(() => WindowRect(form.Handle).Width == 640);
        }

        /// <summary>
        /// Attaches a title bar to a shown form: a 40-pixel caption, the drag band from 0 to 400
        /// and the minimise, maximise and close buttons, 40, 50 and 58 pixels wide, at the right
        /// end of the 628 pixels inside the padding.
        /// </summary>
        private static WindowsTitleBar Attach(Form form)
        {
            WindowsTitleBar titleBar = new WindowsTitleBar(form);
            Show(form);
            // Sent only once the form is shown; the Pump after it lets the button windows move and
            // paint before the test reads them.
            titleBar.SetTitleBarMetrics(40, 0, 400, 480, 520, 520, 570, 570, 628);
            Pump();
            return titleBar;
        }

        private static Message Send(WindowsTitleBar titleBar, Message message)
        {
            // Mono keeps the form's answer over the subclass's, so the title bar's own WndProc
            // is called, as Windows would call it.
            object[] arguments = { message };
            // WndProc takes the message by reference, so the updated Result is read back from the
            // arguments array, not from message.
            TitleBarWndProc.Invoke(titleBar, arguments);
            return (Message)arguments[0];
        }

        private static int HitTest(WindowsTitleBar titleBar, Form form, int x, int y)
        {
            Rectangle window = WindowRect(form.Handle);
            // WM_NCHITTEST takes screen coordinates with y in the high word, so each test offset
            // is added to the window's screen position.
            IntPtr point = (IntPtr)(((window.Y + y) << 16) | (window.X + x));
            int hit = (int)Send(titleBar, Message.Create(form.Handle, WM_NCHITTEST, IntPtr.Zero, point)).Result;

            // A point that the title bar leaves as client area goes to the default handler,
            // which answers HTNOWHERE (0) on Mono where Windows answers HTCLIENT.
            return hit == 0 ? 1 : hit;
        }

        private static void Pump(Func<bool> until = null)
        {
            // The loop runs at least once; with no condition it pumps for 150 ms, otherwise until
            // the condition holds or 3 seconds pass. A timeout does not fail here, so callers
            // assert the condition again afterwards.
            Stopwatch clock = Stopwatch.StartNew();
            do
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            while (clock.ElapsedMilliseconds < (until == null ? 150 : 3000) && (until == null || !until()));
        }

        private static Rectangle WindowRect(IntPtr window)
        {
            GetWindowRect(window, out RECT rect);
            // The Win32 rectangle holds edges, not a size, so FromLTRB turns right and bottom into
            // width and height.
            return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        }

        private static bool IsShown(IntPtr window)
        {
            // A hidden window keeps its rectangle, but no longer stands under its own centre.
            Rectangle rect = WindowRect(window);
            return WindowFromPoint(new Point(rect.X + (rect.Width / 2), rect.Y + (rect.Height / 2))) == window;
        }

        private static int ScreenColour(int x, int y)
        {
            // Reads what is actually on screen, so it sees the button's paint only once the form
            // is on top and has finished painting.
            using (Bitmap pixel = new Bitmap(1, 1))
            {
                using (Graphics graphics = Graphics.FromImage(pixel))
                {
                    graphics.CopyFromScreen(x, y, 0, 0, pixel.Size);
                }

                return pixel.GetPixel(0, 0).ToArgb();
            }
        }

        private static void MovePointer(int x, int y)
        {
            // Moves the real pointer through the xdotool command so hover comes from genuine
            // pointer movement; it needs xdotool installed and waits for it to exit.
            using (Process xdotool = Process.Start("xdotool", "mousemove " + x + " " + y))
            {
                xdotool.WaitForExit();
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;

            public int Top;

            public int Right;

            public int Bottom;
        }

        /// <summary>
        /// Synchronous: the target window's procedure has handled the message before the call
        /// returns.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr window, out RECT rect);

        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr window);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr window, int index);

        /// <summary>
        /// Finds the topmost window at a screen point; IsShown compares it with a button handle to
        /// tell hidden from shown.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(Point point);
    }
}
