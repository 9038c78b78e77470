using System.Drawing;
using System.Windows.Forms;

namespace BeldeNix
{
    internal sealed class ToastWindow : Form
    {
        // One colour per ToastKind, in the order of its values.
        static readonly Color[] _kindColours =
            { Color.SteelBlue, Color.SeaGreen, Color.DimGray, Color.Firebrick };

        readonly Panel _mark = new Panel { Dock = DockStyle.Left, Width = 6 };
        readonly Label _heading = new Label
        {
            Location = new Point(16, 8), AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold),
        };
        readonly Label _text = new Label { Location = new Point(16, 30), Width = 300 };
        readonly Timer _autoClose = new Timer();

        public ToastWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = SystemColors.Info;
            ForeColor = SystemColors.InfoText;
            Width = 330;
            Controls.AddRange(new Control[] { _mark, _heading, _text });
            // A toast that ends is only hidden, so the same window serves the next one.
            _autoClose.Tick += (s, e) => { _autoClose.Stop(); Hide(); };
        }

        protected override bool ShowWithoutActivation => true;

        public void ShowToast(ToastKind kind, string caption, string appName, string text, int autoCloseMs)
        {
            _autoClose.Stop();
            Text = caption;
            _heading.Text = appName;
            _text.Text = text;
            _mark.BackColor = _kindColours[(int)kind];
            // A long text, such as a launch error, makes the window taller.
            _text.Height = TextRenderer.MeasureText(text, _text.Font, new Size(_text.Width, 0),
                TextFormatFlags.WordBreak).Height;
            Height = _text.Bottom + 12;
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
            if (!Visible) Show();
            // 0 keeps the toast up until the next one replaces it.
            if (autoCloseMs > 0)
            {
                _autoClose.Interval = autoCloseMs;
                _autoClose.Start();
            }
        }

        // The result takes the place of the loading toast in the same window.
        public void Complete(ToastKind kind, string caption, string appName, string text, int autoCloseMs)
        {
            ShowToast(kind, caption, appName, text, autoCloseMs);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _autoClose.Dispose();
            base.Dispose(disposing);
        }
    }
}
