namespace Example
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using Fenvotor.Native;

    /// <summary>
    /// The library's example: a borderless form whose content panel stands where the hosted web
    /// view would, with a <see cref="WindowsTitleBar"/> drawn across its full width.
    /// </summary>
    public static class Program
    {
        private const int CaptionHeight = 40;

        private const int ButtonWidth = 46;

        /// <summary>
        /// Shows the example form until it is closed.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Form form = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(50, 50),
                Size = new Size(640, 400),
            };
            Panel content = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            CheckBox darkTheme = new CheckBox { Text = "Dark theme", AutoSize = true, Location = new Point(12, CaptionHeight + 12) };
            content.Controls.Add(darkTheme);
            form.Controls.Add(content);
            WindowsTitleBar titleBar = new WindowsTitleBar(form);

            // These are the metrics that the page would report: three buttons at the right end of
            // the caption, measured inside the padding, and the drag band up to the first of them.
            EventHandler sendMetrics = (sender, args) =>
            {
                int width = form.ClientSize.Width - form.Padding.Horizontal;
                int close = width - ButtonWidth;
                int maximise = close - ButtonWidth;
                int minimise = maximise - ButtonWidth;
                titleBar.SetTitleBarMetrics(CaptionHeight, 0, minimise, minimise, maximise, maximise, close, close, width);
            };
            form.Shown += sendMetrics;
            form.Resize += sendMetrics;
            darkTheme.CheckedChanged += (sender, args) => titleBar.SetDarkTheme(darkTheme.Checked);
            Application.Run(form);
        }
    }
}
