using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelraRel.Core.Feedback
{
    /// <summary>
    /// A small window in the screen's lower right corner with a title, a text and an optional action
    /// link. It does not take the focus from Revit.
    /// </summary>
    public sealed class FeedbackToast : Form
    {
        private readonly Label _title;
        private readonly Label _text;
        private readonly LinkLabel _action;

        public FeedbackToast()
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            Width = 380;
            Height = 150;
            Text = "PelraRel";
            _title = new Label { Dock = DockStyle.Top, Height = 26, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Padding = new Padding(6, 4, 6, 0) };
            _text = new Label { Dock = DockStyle.Fill, Padding = new Padding(6, 2, 6, 2) };
            _action = new LinkLabel { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(6, 0, 6, 4), Visible = false };
            _action.LinkClicked += (s, e) => Open?.Invoke(this, EventArgs.Empty);
            Controls.Add(_text);
            Controls.Add(_action);
            Controls.Add(_title);
        }

        /// <summary>Raised when the user clicks the action link.</summary>
        public event EventHandler Open;

        public string ActionText { get; set; }

        protected override bool ShowWithoutActivation => true;

        public void ShowToast(string title, string text)
        {
            Bump(title, text);
            var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1024, 768);
            Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
            Show();
        }

        /// <summary>Puts new texts into a toast that is already showing.</summary>
        public void Bump(string title, string text)
        {
            _title.Text = title;
            _text.Text = text;
            _action.Text = ActionText ?? string.Empty;
            _action.Visible = !string.IsNullOrEmpty(ActionText);
        }
    }
}
