/*
 * Replaces a form's standard caption with a custom one by subclassing the form's window, so the
 * whole window becomes client area while snapping, resizing and the system menu keep working. The
 * form's WndProc hook answers hit tests from title bar metrics that the host supplies, and returns
 * caption, button and resize codes. Three child windows placed over the button regions paint the
 * minimise, maximise or restore, and close glyphs and carry out their clicks. A 40 ms timer and
 * the form's Resize event keep those windows on top and their hover state current. The DWM
 * caption, text and border colours and the form's padding and back colour follow the dark or light
 * theme.
 */
namespace Fenvotor.Native
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    /// <summary>
    /// Draws a Windows style title bar across the full width of the application window.
    /// </summary>
    public sealed class WindowsTitleBar : NativeWindow
    {
        private const int DWMWA_BORDER_COLOR = 34;

        private const int DWMWA_CAPTION_COLOR = 35;

        private const int DWMWA_TEXT_COLOR = 36;

        private const int WM_NCCALCSIZE = 0x0083;

        private const int WM_NCHITTEST = 0x0084;

        private const int WM_NCLBUTTONDOWN = 0x00A1;

        private const int WM_NCLBUTTONUP = 0x00A2;

        private const int WM_NCMOUSEMOVE = 0x00A0;

        private const int WM_NCMOUSELEAVE = 0x02A2;

        private const int WM_LBUTTONUP = 0x0202;

        private const int WM_PAINT = 0x000F;

        private const int WM_ERASEBKGND = 0x0014;

        private const int WM_NCRBUTTONUP = 0x00A5;

        private const int WM_DPICHANGED = 0x02E0;

        private const int HTCLIENT = 1;

        private const int HTCAPTION = 2;

        private const int HTSYSMENU = 3;

        private const int HTMINBUTTON = 8;

        private const int HTMAXBUTTON = 9;

        private const int HTLEFT = 10;

        private const int HTRIGHT = 11;

        private const int HTTOP = 12;

        private const int HTTOPLEFT = 13;

        private const int HTTOPRIGHT = 14;

        private const int HTBOTTOM = 15;

        private const int HTBOTTOMLEFT = 16;

        private const int HTBOTTOMRIGHT = 17;

        private const int HTCLOSE = 20;

        private const int TPM_RETURNCMD = 0x0100;

        private const int GW_CHILD = 5;

        private const int GWL_STYLE = -16;

        private const int WS_CAPTION = 0x00C00000;

        private const int WS_SYSMENU = 0x00080000;

        private const int WS_THICKFRAME = 0x00040000;

        private const int WS_MINIMIZEBOX = 0x00020000;

        private const int WS_MAXIMIZEBOX = 0x00010000;

        private const int SWP_FRAMECHANGED = 0x0020;

        private const int SWP_NOMOVE = 0x0002;

        private const int SWP_NOSIZE = 0x0001;

        private const int SWP_NOZORDER = 0x0004;

        private const int SWP_SHOWWINDOW = 0x0040;

        private const int SWP_HIDEWINDOW = 0x0080;

        private const int SWP_NOACTIVATE = 0x0010;

        private const int WS_CHILD = 0x40000000;

        private const int WS_VISIBLE = 0x10000000;

        private const int WS_CLIPSIBLINGS = 0x04000000;

        private const int WS_OVERLAPPED = 0x00000000;

        private const int WEBVIEW_RESIZE_GUTTER = 6;

        /// <summary>
        /// The form whose handle this NativeWindow subclasses; every native call in the outer class
        /// targets its handle.
        /// </summary>
        private readonly Form form;

        /// <summary>
        /// One child window per caption button, each created lazily by Place and answering hit
        /// tests with its own code.
        /// </summary>
        private readonly CaptionButtonTarget minTarget;

        private readonly CaptionButtonTarget snapTarget;

        private readonly CaptionButtonTarget closeTarget;

        /// <summary>
        /// A Windows Forms timer, so SyncHover runs on the UI thread; it runs only while the form
        /// has a handle.
        /// </summary>
        private readonly Timer hoverTimer;

        /// <summary>
        /// Read by the button windows through the delegate each of them receives, so a theme change
        /// reaches their painting without a copy in each.
        /// </summary>
        private volatile bool darkTheme;

        /// <summary>
        /// The caption band height, shared by HitTest and the button placement; SetTitleBarMetrics
        /// replaces a non-positive value with 40.
        /// </summary>
        private volatile int captionHeight = 40;

        /// <summary>
        /// The draggable span as a half-open range [dragLeft, dragRight) of offsets from the padded
        /// client origin; the button ranges below work the same way and are zero until
        /// SetTitleBarMetrics runs.
        /// </summary>
        private volatile int dragLeft;

        private volatile int dragRight;

        private volatile int minLeft;

        private volatile int minRight;

        private volatile int maxLeft;

        private volatile int maxRight;

        private volatile int closeLeft;

        private volatile int closeRight;

        /// <summary>
        /// Initialises a new instance of the <see cref="WindowsTitleBar"/> class.
        /// </summary>
        /// <param name="target">The form whose chrome is suppressed.</param>
        /// <exception cref="ArgumentNullException">The Windows form is null.</exception>
        public WindowsTitleBar(Form target)
        {
            // The form is used in every callback, so a null one is rejected at once rather than on
            // the first event.
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            this.form = target;
            // Each button reads the theme through a delegate, so a later SetDarkTheme call reaches
            // its next paint without anything being passed to it.
            this.minTarget = new CaptionButtonTarget(this.form, HTMINBUTTON, () => this.darkTheme);
            this.snapTarget = new CaptionButtonTarget(this.form, HTMAXBUTTON, () => this.darkTheme);
            this.closeTarget = new CaptionButtonTarget(this.form, HTCLOSE, () => this.darkTheme);
            // The timer covers hover changes the button windows see no message for, such as
            // another window rising above them.
            this.hoverTimer = new Timer();
            this.hoverTimer.Interval = 40;
            this.hoverTimer.Tick += (sender, args) => this.SyncHover();
            // Recreating the handle gives a new window, so the subclass, style bits, colours and
            // button windows must be applied again.
            this.form.HandleCreated += (sender, args) =>
            {
                this.Rehook();
                this.hoverTimer.Start();
            };

            // Button handles are let go here so the next Place after a recreated handle builds new
            // child windows under the new parent.
            this.form.HandleDestroyed += (sender, args) =>
            {
                this.hoverTimer.Stop();
                this.minTarget.Destroy();
                this.snapTarget.Destroy();
                this.closeTarget.Destroy();
            };

            // Maximising or restoring changes the padding, so the gutter is set before the buttons
            // are placed, because Place reads the padding.
            this.form.Resize += (sender, args) =>
            {
                this.ApplyResizeGutter();
                this.PositionCaptionTargets();
                this.SyncHover();
            };

            // Covers a form whose handle already exists; if it doesn't, Rehook returns at once and
            // the HandleCreated handler does the work later.
            this.Rehook();
            if (this.form.IsHandleCreated)
            {
                this.hoverTimer.Start();
            }
        }

        /// <summary>
        /// Keeps the three button windows on top of other child windows and sets which one shows as
        /// hovered; the timer and Resize both call it.
        /// </summary>
        private void SyncHover()
        {
            if (this.form.IsDisposed || !this.form.IsHandleCreated)
            {
                return;
            }

            CaptionButtonTarget[] targets = { this.minTarget, this.snapTarget, this.closeTarget };
            // A minimised or hidden form has no visible buttons, so any hover is cleared to avoid
            // a highlight showing on restore.
            if (this.form.WindowState == FormWindowState.Minimized || !this.form.Visible)
            {
                foreach (CaptionButtonTarget target in targets)
                {
                    target.SetHover(false);
                }

                return;
            }

            // GetWindow with GW_CHILD gives the child at the top of the z order; if that is some
            // other child, it may cover the buttons, so all three are raised.
            IntPtr topChild = GetWindow(this.form.Handle, GW_CHILD);
            if (topChild != IntPtr.Zero &&
                topChild != this.minTarget.WindowHandle &&
                topChild != this.snapTarget.WindowHandle &&
                topChild != this.closeTarget.WindowHandle)
            {
                foreach (CaptionButtonTarget target in targets)
                {
                    target.RaiseToTop();
                }
            }

            // Without a cursor position the hover state is left as it is rather than guessed.
            if (!GetCursorPos(out POINT point))
            {
                return;
            }

            IntPtr under = WindowFromPoint(point);
            bool overButton = false;
            foreach (CaptionButtonTarget target in targets)
            {
                // The cursor is inside a button's rectangle but a different child of the form is
                // the window under it, so that child is drawn over the button.
                if (target.Contains(point) && under != target.WindowHandle && under != IntPtr.Zero && IsChild(this.form.Handle, under))
                {
                    overButton = true;
                }
            }

            if (overButton)
            {
                foreach (CaptionButtonTarget target in targets)
                {
                    target.RaiseToTop();
                }

                // The query is repeated after raising so the hover below is decided against the
                // new z order.
                under = WindowFromPoint(point);
            }

            foreach (CaptionButtonTarget target in targets)
            {
                // At most one button is the window under the cursor, so at most one is set hovered
                // and the rest are cleared.
                target.SetHover(under != IntPtr.Zero && under == target.WindowHandle);
            }
        }

        /// <summary>
        /// Gets the native minimise caption button target window.
        /// </summary>
        public IntPtr MinimiseTargetHandle => this.minTarget.WindowHandle;

        /// <summary>
        /// Gets the native restore/maximise caption button target window.
        /// </summary>
        public IntPtr SnapTargetHandle => this.snapTarget.WindowHandle;

        /// <summary>
        /// Gets the native close button target window.
        /// </summary>
        public IntPtr CloseTargetHandle => this.closeTarget.WindowHandle;

        /// <summary>
        /// Attaches this subclass to the form's current handle and reapplies the frame setup; it
        /// does nothing until the handle exists.
        /// </summary>
        private void Rehook()
        {
            if (!this.form.IsHandleCreated || this.form.IsDisposed)
            {
                return;
            }

            // A recreated form gets a new handle, so the old one is released before the new one is
            // assigned; NativeWindow holds one handle at a time.
            if (this.Handle != this.form.Handle)
            {
                if (this.Handle != IntPtr.Zero)
                {
                    this.ReleaseHandle();
                }

                this.AssignHandle(this.form.Handle);
            }

            // The caption, system menu, sizing frame and minimise and maximise bits are added so
            // the window manager still treats it as a normal sizable window, even though
            // WM_NCCALCSIZE hides that frame.
            int style = GetWindowLong(this.form.Handle, GWL_STYLE);
            SetWindowLong(this.form.Handle, GWL_STYLE, style | WS_CAPTION | WS_SYSMENU | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX);
            // SWP_FRAMECHANGED makes the system send WM_NCCALCSIZE again, so TrimCaption's client
            // area takes effect without a move or resize.
            SetWindowPos(this.form.Handle, IntPtr.Zero, 0, 0, 0, 0, SWP_FRAMECHANGED | SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER);
            this.ApplyColours();
            this.ApplyResizeGutter();
            this.PositionCaptionTargets();
            // Runs last, after the style and position changes above.
            this.TakeBackTheFrame();
        }

        /// <summary>
        /// Passes zero margins on every side to DwmExtendFrameIntoClientArea for the form's window.
        /// </summary>
        private void TakeBackTheFrame()
        {
            if (!this.form.IsHandleCreated || this.form.IsDisposed)
            {
                return;
            }

            MARGINS margins = default(MARGINS);
            DwmExtendFrameIntoClientArea(this.form.Handle, ref margins);
        }

        /// <summary>
        /// Packs a colour as red in the low byte, green in the next and blue above; for (8, 15, 29)
        /// that is 8 + 15·256 + 29·65536 = 1904392.
        /// </summary>
        private static int ColourRef(Color colour)
        {
            return colour.R | (colour.G << 8) | (colour.B << 16);
        }

        /// <summary>
        /// Applies the Fenvotor title and chrome colours for the selected theme.
        /// </summary>
        /// <param name="enabled">Whether dark theme is enabled.</param>
        public void SetDarkTheme(bool enabled)
        {
            if (this.form.IsDisposed || !this.form.IsHandleCreated)
            {
                return;
            }

            // Callers may be on any thread, so the call is queued to the UI thread, where the
            // form's properties can be set.
            if (this.form.InvokeRequired)
            {
                this.form.BeginInvoke((MethodInvoker)(() => this.SetDarkTheme(enabled)));
                return;
            }

            // The flag is set before the refreshes below so that the colours, back colour and
            // button paints all read the new theme.
            this.darkTheme = enabled;
            this.ApplyColours();
            this.ApplyResizeGutter();
            this.minTarget.RefreshTheme();
            this.snapTarget.RefreshTheme();
            this.closeTarget.RefreshTheme();
        }

        private void ApplyColours()
        {
            if (!this.form.IsHandleCreated || this.form.IsDisposed)
            {
                return;
            }

            // The caption and border get the same colour, with white text; each value is a 4-byte
            // integer, which matches the size passed.
            int captionColour = ColourRef(this.darkTheme ? Color.FromArgb(8, 15, 29) : Color.FromArgb(20, 27, 77));
            int textColour = ColourRef(Color.White);
            DwmSetWindowAttribute(this.form.Handle, DWMWA_CAPTION_COLOR, ref captionColour, 4);
            DwmSetWindowAttribute(this.form.Handle, DWMWA_TEXT_COLOR, ref textColour, 4);
            DwmSetWindowAttribute(this.form.Handle, DWMWA_BORDER_COLOR, ref captionColour, 4);
        }

        /// <summary>
        /// Keeps a strip of the form's own surface around its edges through Padding, so hit tests
        /// there can reach this window and return resize codes; it drops to zero while maximised,
        /// where HitTest offers no resize codes.
        /// </summary>
        private void ApplyResizeGutter()
        {
            if (!this.form.IsHandleCreated || this.form.IsDisposed)
            {
                return;
            }

            int margin = IsZoomed(this.form.Handle) ? 0 : WEBVIEW_RESIZE_GUTTER;
            Padding padding = new Padding(margin);
            // Padding is set only when it differs, so a Resize without a state change does not
            // start another layout pass.
            if (this.form.Padding != padding)
            {
                this.form.Padding = padding;
            }

            // The back colour matches the idle button colour, so the gutter blends with the
            // buttons.
            this.form.BackColor = this.darkTheme ? Color.FromArgb(8, 15, 29) : Color.FromArgb(11, 32, 81);
        }

        /// <summary>
        /// Sets the draggable title and caption button target regions.
        /// </summary>
        /// <param name="titlebarHeight">The title bar height in screen units.</param>
        /// <param name="dragFrom">The draggable title start in screen units.</param>
        /// <param name="dragTo">The draggable title end in screen units.</param>
        /// <param name="minimiseFrom">The minimise button start in screen units.</param>
        /// <param name="minimiseTo">The minimise button end in screen units.</param>
        /// <param name="maximiseFrom">The restore or maximise button start in screen units.</param>
        /// <param name="maximiseTo">The restore or maximise button end in screen units.</param>
        /// <param name="closeFrom">The close button start in screen units.</param>
        /// <param name="closeTo">The close button end in screen units.</param>
        public void SetTitleBarMetrics(int titlebarHeight, int dragFrom, int dragTo, int minimiseFrom, int minimiseTo, int maximiseFrom, int maximiseTo, int closeFrom, int closeTo)
        {
            // The stored offsets are relative to the padded client origin, because Place adds the
            // padding and HitTest subtracts it.
            this.captionHeight = titlebarHeight > 0 ? titlebarHeight : 40;
            this.dragLeft = dragFrom;
            this.dragRight = dragTo;
            this.minLeft = minimiseFrom;
            this.minRight = minimiseTo;
            this.maxLeft = maximiseFrom;
            this.maxRight = maximiseTo;
            this.closeLeft = closeFrom;
            this.closeRight = closeTo;
            this.PositionCaptionTargets();
        }

        /// <summary>
        /// Moves each button window to its stored range inside the padding, which creates, shows or
        /// hides it as needed.
        /// </summary>
        private void PositionCaptionTargets()
        {
            if (!this.form.IsHandleCreated || this.form.IsDisposed)
            {
                return;
            }

            // SetTitleBarMetrics may arrive from another thread, and child windows must be made
            // and moved on the UI thread, so the call is queued there.
            if (this.form.InvokeRequired)
            {
                this.form.BeginInvoke((MethodInvoker)this.PositionCaptionTargets);
                return;
            }

            // A button whose right edge is not past its left, such as the initial 0..0, gets a
            // width of zero or less, and Place hides it.
            this.minTarget.Place(this.form.Padding.Left + this.minLeft, this.form.Padding.Top, this.minRight - this.minLeft, this.captionHeight);
            this.snapTarget.Place(this.form.Padding.Left + this.maxLeft, this.form.Padding.Top, this.maxRight - this.maxLeft, this.captionHeight);
            this.closeTarget.Place(this.form.Padding.Left + this.closeLeft, this.form.Padding.Top, this.closeRight - this.closeLeft, this.captionHeight);
        }

        /// <summary>
        /// Sums two system metrics for the resize band width and falls back to 8 pixels when the
        /// sum is not positive.
        /// </summary>
        private int ResizeBorder()
        {
            int frame = GetSystemMetrics(32);
            int padding = GetSystemMetrics(92);
            int border = frame + padding;
            return border > 0 ? border : 8;
        }

        /// <inheritdoc/>
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                // A zero wParam carries only a single rectangle, not the NCCALCSIZE_PARAMS
                // structure TrimCaption reads, so only a nonzero wParam is handled here.
                case WM_NCCALCSIZE:
                    if (m.WParam != IntPtr.Zero && this.TrimCaption(ref m))
                    {
                        return;
                    }

                    break;

                // HTCLIENT is passed on to the base window procedure, so areas the title bar
                // doesn't claim keep their default handling.
                case WM_NCHITTEST:
                    int hit = this.HitTest(m.LParam);
                    if (hit != HTCLIENT)
                    {
                        m.Result = (IntPtr)hit;
                        return;
                    }

                    break;

                // A right click released on the caption shows the system menu; if it can't be
                // shown, the default handling runs.
                case WM_NCRBUTTONUP:
                    if (m.WParam.ToInt32() == HTCAPTION && this.ShowSystemMenu(m.LParam))
                    {
                        return;
                    }

                    break;

                // After a DPI change the stored ranges are in old units, so dragging opens across
                // the whole width until the host sends new metrics.
                case WM_DPICHANGED:
                    this.dragLeft = 0;
                    this.dragRight = int.MaxValue;
                    break;
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Returning zero with the first rectangle left as the proposed window rectangle makes the
        /// whole window client area, which removes the standard caption and border.
        /// </summary>
        private bool TrimCaption(ref Message m)
        {
            try
            {
                NCCALCSIZE_PARAMS parameters = (NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(NCCALCSIZE_PARAMS));
                // While maximised, every edge is pulled in by the resize band width, so the
                // window's content starts that far in from each edge of the window rectangle.
                if (IsZoomed(this.form.Handle))
                {
                    int border = this.ResizeBorder();
                    parameters.Target.Top += border;
                    parameters.Target.Left += border;
                    parameters.Target.Right -= border;
                    parameters.Target.Bottom -= border;
                }

                // The edited structure is written back to the same memory, because that is where
                // the system reads the result.
                Marshal.StructureToPtr(parameters, m.LParam, false);
                m.Result = IntPtr.Zero;
                return true;
            }
            catch (Exception)
            {
                // Returning false lets the message go to the default handling, so the window keeps
                // a standard frame rather than failing.
                return false;
            }
        }

        /// <summary>
        /// Checks in this order: caption buttons, resize edges unless maximised, then the drag
        /// span; a point below the caption band is always client.
        /// </summary>
        private int HitTest(IntPtr lParam)
        {
            if (!GetWindowRect(this.form.Handle, out RECT window))
            {
                return HTCLIENT;
            }

            // The coordinates are signed 16-bit words, so screens left of or above the primary
            // keep negative values; an lParam of 0xFFF60020 gives x = 32 and y = -10.
            int x = unchecked((short)(long)lParam);
            int y = unchecked((short)((long)lParam >> 16));
            // Edge tests use window-relative offsets, while the caption tests below use offsets
            // from the padded client origin.
            int left = x - window.Left;
            int top = y - window.Top;
            int width = window.Right - window.Left;
            int height = window.Bottom - window.Top;
            int border = this.ResizeBorder();
            bool zoomed = IsZoomed(this.form.Handle);
            POINT clientPoint = new POINT { X = x, Y = y };
            ScreenToClient(this.form.Handle, ref clientPoint);
            int offsetX = clientPoint.X - this.form.Padding.Left;
            int offsetY = clientPoint.Y - this.form.Padding.Top;
            // Buttons are tested before the edges, so a button touching the top edge keeps its
            // code and does not become a resize area.
            if (offsetY >= 0 && offsetY < this.captionHeight)
            {
                if (Within(offsetX, this.closeLeft, this.closeRight))
                {
                    return HTCLOSE;
                }

                if (Within(offsetX, this.maxLeft, this.maxRight))
                {
                    return HTMAXBUTTON;
                }

                if (Within(offsetX, this.minLeft, this.minRight))
                {
                    return HTMINBUTTON;
                }
            }

            // Corners are tested before sides; for a window at left 100, top 50, with an 8-pixel
            // band, screen point (103, 52) gives left 3 and top 2 and returns HTTOPLEFT.
            if (!zoomed)
            {
                bool onLeft = left < border;
                bool onRight = left >= width - border;
                bool onTop = top < border;
                bool onBottom = top >= height - border;
                if (onTop && onLeft)
                {
                    return HTTOPLEFT;
                }

                if (onTop && onRight)
                {
                    return HTTOPRIGHT;
                }

                if (onBottom && onLeft)
                {
                    return HTBOTTOMLEFT;
                }

                if (onBottom && onRight)
                {
                    return HTBOTTOMRIGHT;
                }

                if (onLeft)
                {
                    return HTLEFT;
                }

                if (onRight)
                {
                    return HTRIGHT;
                }

                if (onTop)
                {
                    return HTTOP;
                }

                if (onBottom)
                {
                    return HTBOTTOM;
                }
            }

            // Below the caption band nothing is draggable, whatever the drag range holds.
            if (offsetY >= this.captionHeight)
            {
                return HTCLIENT;
            }

            // Inside the caption band only the drag range gives HTCAPTION; gaps between the ranges
            // are client area.
            return Within(offsetX, this.dragLeft, this.dragRight) ? HTCAPTION : HTCLIENT;
        }

        /// <summary>
        /// A half-open range test; an empty or reversed range, such as 0..0 before metrics are set,
        /// matches nothing.
        /// </summary>
        private static bool Within(int value, int from, int to)
        {
            return to > from && value >= from && value < to;
        }

        /// <summary>
        /// Shows the window's system menu at the click point and runs the chosen command; false
        /// sends the message back to the default handling.
        /// </summary>
        private bool ShowSystemMenu(IntPtr lParam)
        {
            try
            {
                IntPtr menu = GetSystemMenu(this.form.Handle, false);
                if (menu == IntPtr.Zero)
                {
                    return false;
                }

                int x = unchecked((short)(long)lParam);
                int y = unchecked((short)((long)lParam >> 16));
                // TPM_RETURNCMD makes the call return the chosen command instead of posting it;
                // zero means the menu closed with no choice.
                int command = TrackPopupMenu(menu, TPM_RETURNCMD, x, y, 0, this.form.Handle, IntPtr.Zero);
                if (command != 0)
                {
                    // The chosen command is sent back to the form, so the default window procedure
                    // carries it out as it would for its own menu.
                    SendMessage(this.form.Handle, 0x0112, (IntPtr)command, IntPtr.Zero);
                }

                // True even when nothing was picked, because the menu was shown and the click is
                // handled.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Field order matches the native layout of the margins passed to
        /// DwmExtendFrameIntoClientArea.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MARGINS
        {
            public int Left;

            public int Right;

            public int Top;

            public int Bottom;
        }

        /// <summary>
        /// The native layout of the structure WM_NCCALCSIZE passes when wParam is nonzero; the
        /// first rectangle is the proposed window on input and becomes the client area on output.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NCCALCSIZE_PARAMS
        {
            public RECT Target;

            public RECT Window;

            public RECT Client;

            public IntPtr Parameters;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;

            public int Y;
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
        /// A borderless child window over one caption button that paints its glyph and runs its
        /// action on click. Its hit test gives its code, so the mouse messages it gets are
        /// non-client ones.
        /// </summary>
        private sealed class CaptionButtonTarget : NativeWindow
        {
            private readonly Form owner;

            private readonly int hitCode;

            /// <summary>
            /// Called on each paint rather than cached, so a theme change shows on the next redraw.
            /// </summary>
            private readonly Func<bool> isDarkTheme;

            /// <summary>
            /// Only SetHover changes this flag, and it redraws only on a change, so timer ticks
            /// with no change cause no repaint.
            /// </summary>
            private bool hovered;

            public CaptionButtonTarget(Form form, int code, Func<bool> theme)
            {
                this.owner = form;
                this.hitCode = code;
                this.isDarkTheme = theme;
            }

            public IntPtr WindowHandle => this.Handle;

            /// <summary>
            /// Takes client coordinates in the form; a size of zero or less, or a form with no live
            /// handle, hides the window instead of creating or moving it.
            /// </summary>
            public void Place(int x, int y, int width, int height)
            {
                if (width <= 0 || height <= 0 || this.owner.IsDisposed || !this.owner.IsHandleCreated)
                {
                    if (this.Handle != IntPtr.Zero)
                    {
                        SetWindowPos(this.Handle, IntPtr.Zero, 0, 0, 0, 0, SWP_HIDEWINDOW | SWP_NOZORDER | SWP_NOMOVE | SWP_NOSIZE);
                    }

                    return;
                }

                // The window is created on first use with a real size, so a button that never gets
                // metrics never gets a window.
                if (this.Handle == IntPtr.Zero)
                {
                    CreateParams parameters = new CreateParams();
                    // Mono's WinForms throws on a null caption, so the window gets an empty one.
                    parameters.Caption = string.Empty;
                    parameters.Parent = this.owner.Handle;
                    // WS_VISIBLE is left out because Mono cannot map a window that belongs to no
                    // control; the SetWindowPos with SWP_SHOWWINDOW below shows it instead.
                    parameters.Style = WS_CHILD | WS_CLIPSIBLINGS;
                    parameters.X = x;
                    parameters.Y = y;
                    parameters.Width = width;
                    parameters.Height = height;
                    this.CreateHandle(parameters);
                }

                // No SWP_NOZORDER here, so each placement also moves the button to the top among
                // its siblings.
                SetWindowPos(this.Handle, IntPtr.Zero, x, y, width, height, SWP_SHOWWINDOW | SWP_NOACTIVATE);
                this.Redraw();
            }

            /// <summary>
            /// Forgets the handle without destroying it, so the next Place creates a new window.
            /// </summary>
            public void Destroy()
            {
                if (this.Handle != IntPtr.Zero)
                {
                    // This runs only when the form's window is destroyed, which takes its child
                    // windows with it, so the handle is released; Mono cannot destroy a window
                    // that belongs to no control.
                    this.ReleaseHandle();
                }
            }

            /// <summary>
            /// Invalidates without an erase request, since PaintButton clears the whole surface
            /// itself.
            /// </summary>
            private void Redraw()
            {
                if (this.Handle != IntPtr.Zero)
                {
                    // A null rectangle marks the whole client area for repainting.
                    InvalidateRect(this.Handle, IntPtr.Zero, false);
                }
            }

            public void RefreshTheme()
            {
                this.Redraw();
            }

            /// <summary>
            /// Repaints only when the state changes, so repeated calls with the same value are
            /// cheap.
            /// </summary>
            public void SetHover(bool value)
            {
                if (this.hovered == value)
                {
                    return;
                }

                this.hovered = value;
                this.Redraw();
            }

            /// <summary>
            /// Uses screen coordinates and the window's current screen rectangle, with right and
            /// bottom edges excluded; a button with no window contains nothing.
            /// </summary>
            public bool Contains(POINT point)
            {
                if (this.Handle == IntPtr.Zero)
                {
                    return false;
                }

                if (!GetWindowRect(this.Handle, out RECT rectangle))
                {
                    return false;
                }

                return point.X >= rectangle.Left && point.X < rectangle.Right && point.Y >= rectangle.Top && point.Y < rectangle.Bottom;
            }

            /// <summary>
            /// True only when this window is the one under the point, so a covering window makes it
            /// false even inside the rectangle.
            /// </summary>
            public bool IsUnder(POINT point)
            {
                return this.Handle != IntPtr.Zero && WindowFromPoint(point) == this.Handle;
            }

            /// <summary>
            /// With a zero insert-after handle and no SWP_NOZORDER, this moves the window to the
            /// top of the z order without moving, resizing or activating it.
            /// </summary>
            public void RaiseToTop()
            {
                if (this.Handle != IntPtr.Zero)
                {
                    SetWindowPos(this.Handle, IntPtr.Zero, 0, 0, 0, 0, SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
                }
            }

            /// <summary>
            /// Draws one glyph centred in the button, scaled from a 46 by 56 base and never below
            /// 1; a 46 by 40 button gives scale max(1, min(1, 0.71)) = 1, a 10-pixel glyph and
            /// offsets of 18 and 15.
            /// </summary>
            private void PaintButton()
            {
                if (!GetClientRect(this.Handle, out RECT rectangle))
                {
                    return;
                }

                float width = rectangle.Right - rectangle.Left;
                float height = rectangle.Bottom - rectangle.Top;
                // At double size, 92 by 112, the scale is 2, so the glyph is 20 pixels and the pen
                // 2.5 pixels wide.
                float scale = Math.Max(1F, Math.Min(width / 46F, height / 56F));
                float size = 10F * scale;
                float centreX = (width - size) / 2F;
                float centreY = (height - size) / 2F;
                using (Graphics graphics = Graphics.FromHwnd(this.Handle))
                {
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    // A hovered close button turns red, the other hovered buttons take a lighter
                    // theme colour, and idle buttons match the form's back colour.
                    graphics.Clear(this.hovered
                        ? (this.hitCode == HTCLOSE
                            ? Color.FromArgb(196, 43, 28)
                            : (this.isDarkTheme() ? Color.FromArgb(32, 51, 78) : Color.FromArgb(40, 59, 102)))
                        : (this.isDarkTheme() ? Color.FromArgb(8, 15, 29) : Color.FromArgb(11, 32, 81)));
                    using (Pen pen = new Pen(Color.White, 1.25F * scale))
                    {
                        if (this.hitCode == HTMINBUTTON)
                        {
                            graphics.DrawLine(pen, centreX, centreY + (7F * scale), centreX + size, centreY + (7F * scale));
                        }
                        else if (this.hitCode == HTCLOSE)
                        {
                            graphics.DrawLine(pen, centreX + scale, centreY + scale, centreX + size - scale, centreY + size - scale);
                            graphics.DrawLine(pen, centreX + size - scale, centreY + scale, centreX + scale, centreY + size - scale);
                        }
                        else if (IsZoomed(this.owner.Handle))
                        {
                            // While the form is maximised, the maximise button shows the restore
                            // glyph: a square with a corner line drawn above and to its right.
                            graphics.DrawLine(pen, centreX + (3F * scale), centreY, centreX + size, centreY);
                            graphics.DrawLine(pen, centreX + size, centreY, centreX + size, centreY + (7F * scale));
                            graphics.DrawRectangle(pen, centreX, centreY + (3F * scale), 7F * scale, 7F * scale);
                        }
                        else
                        {
                            // Otherwise a full square is drawn for maximise.
                            graphics.DrawRectangle(pen, centreX, centreY, size, size);
                        }
                    }
                }
            }

            protected override void WndProc(ref Message m)
            {
                // Claiming the whole surface with its own code makes the system treat the window
                // as that caption button.
                if (m.Msg == WM_NCHITTEST)
                {
                    m.Result = (IntPtr)this.hitCode;
                    return;
                }

                // Reports the background as erased, so the system does not fill it before
                // PaintButton clears it, which would cause flicker.
                if (m.Msg == WM_ERASEBKGND)
                {
                    m.Result = (IntPtr)1;
                    return;
                }

                // The base call handles the paint message first, then the glyph is drawn straight
                // onto the window.
                if (m.Msg == WM_PAINT)
                {
                    base.WndProc(ref m);
                    this.PaintButton();
                    return;
                }

                // Each move over the button sets hover and registers mouse tracking for this
                // window, so the leave case below can clear it.
                if (m.Msg == WM_NCMOUSEMOVE)
                {
                    this.SetHover(true);
                    TRACKMOUSEEVENT tracking = new TRACKMOUSEEVENT();
                    tracking.Size = Marshal.SizeOf(typeof(TRACKMOUSEEVENT));
                    tracking.Flags = 0x02 | 0x10;
                    tracking.Window = this.Handle;
                    TrackMouseEvent(ref tracking);
                }
                else if (m.Msg == WM_NCMOUSELEAVE)
                {
                    // On leave the hover stays only if the cursor is still over this window, so
                    // moving onto the button again doesn't flicker.
                    GetCursorPos(out POINT leaving);
                    this.SetHover(this.IsUnder(leaving));
                }

                // Pressing on the button captures the mouse and stops default handling, so the
                // release can be checked against the button.
                if (m.Msg == WM_NCLBUTTONDOWN)
                {
                    if (m.WParam.ToInt32() == this.hitCode)
                    {
                        SetCapture(this.Handle);
                        m.Result = IntPtr.Zero;
                        return;
                    }
                }

                // With the mouse captured, the release comes as WM_LBUTTONUP in client
                // coordinates; an uncaptured release on this button comes as WM_NCLBUTTONUP.
                if ((m.Msg == WM_NCLBUTTONUP && m.WParam.ToInt32() == this.hitCode) || m.Msg == WM_LBUTTONUP)
                {
                    ReleaseCapture();
                    if (m.Msg == WM_LBUTTONUP)
                    {
                        int x = unchecked((short)(long)m.LParam);
                        int y = unchecked((short)((long)m.LParam >> 16));
                        // A release outside the client rectangle cancels the click, so dragging
                        // off the button before letting go does nothing.
                        if (!GetClientRect(this.Handle, out RECT clientRect) || x < 0 || y < 0 || x >= clientRect.Right || y >= clientRect.Bottom)
                        {
                            m.Result = IntPtr.Zero;
                            return;
                        }
                    }

                    if (this.hitCode == HTMINBUTTON)
                    {
                        this.owner.WindowState = FormWindowState.Minimized;
                    }
                    else if (this.hitCode == HTCLOSE)
                    {
                        // Close is queued so that it runs after this message handler returns, not
                        // while this child window is still handling its message.
                        this.owner.BeginInvoke((MethodInvoker)this.owner.Close);
                    }
                    else
                    {
                        // Toggles between maximised and normal from the live window state, then
                        // repaints so the glyph shows the new state.
                        this.owner.WindowState = IsZoomed(this.owner.Handle)
                            ? FormWindowState.Normal
                            : FormWindowState.Maximized;
                        this.Redraw();
                    }

                    // Handled clicks never reach the default procedure, so the system's own
                    // caption button action doesn't run as well.
                    m.Result = IntPtr.Zero;
                    return;
                }

                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Native layout of the structure passed to TrackMouseEvent; Size must hold the structure's
        /// own byte size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TRACKMOUSEEVENT
        {
            public int Size;

            public int Flags;

            public IntPtr Window;

            public int HoverTime;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int valueSize);

        [DllImport("dwmapi.dll")]
        private static extern int DwmExtendFrameIntoClientArea(IntPtr window, ref MARGINS margins);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr window, out RECT rect);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr window, out RECT rect);

        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr window);

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr window, bool revert);

        [DllImport("user32.dll")]
        private static extern int TrackPopupMenu(IntPtr menu, int flags, int x, int y, int reserved, IntPtr window, IntPtr unused);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        /// <summary>
        /// These use the 32-bit window long, which is enough for the style bits read and written
        /// above.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        private static extern IntPtr SetCapture(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern bool InvalidateRect(IntPtr hWnd, IntPtr rect, bool erase);

        [DllImport("user32.dll")]
        private static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT eventInfo);

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT point);

        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(POINT point);

        [DllImport("user32.dll")]
        private static extern bool IsChild(IntPtr parent, IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool ScreenToClient(IntPtr window, ref POINT point);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr window, int command);
    }
}
