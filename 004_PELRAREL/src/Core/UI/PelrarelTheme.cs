using System.Drawing;

namespace PelraRel.Core.UI
{
    /// <summary>The add-in's look for dialogs that are not PelrarelForm.</summary>
    public static class PelrarelTheme
    {
        /// <summary>The dialogs' font (as PelrarelForm's) at the given size.</summary>
        public static Font PelrarelFont(float size) => new Font("Segoe UI", size);
    }
}
