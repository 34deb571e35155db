using System;
using System.Linq;
using System.Windows.Forms;

namespace PelraRel.Tests
{
    /// <summary>Plays the user for modal windows: closes the first one of type T once it shows, and says whether it did.</summary>
    internal sealed class DialogCloser<T> : IDisposable where T : Form
    {
        private readonly Timer _timer = new Timer { Interval = 100 };
        public bool Closed { get; private set; }

        public DialogCloser()
        {
            _timer.Tick += (s, e) =>
            {
                var f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                Closed = true;
                f.DialogResult = DialogResult.Cancel;
                f.Close();
            };
            _timer.Start();
        }

        public void Dispose() => _timer.Dispose();
    }
}
