/*
 * Shows a task dialog after passing both the title and the text through Lang.T.
 */
using PelraRel.Core.Localization;
namespace PELRAREL.Structural
{
    internal static class LiraDialog
    {
        public static void Show(string title, string text)
        {
            LTaskDialog.Show(Lang.T(title), Lang.T(text));
        }
    }
}
