using System;
using System.Windows.Forms;

namespace PelraRel.Core
{
    /// <summary>
    /// Rebar type lists in the settings dialogs: the steel class order of a bar type name (the standard classes first),
    /// and type-to-find in the dialog's drop-down lists.
    /// </summary>
    public static class BarComboFilter
    {
        /// <summary>
        /// Steel class rank of a bar type name: 1 А500(С), 2 А400 (А-III), 3 А240 (А-I), 4 В500С, 5 А600; 9 for any other
        /// class. Cyrillic and Latin letters count alike.
        /// </summary>
        public static int ClassRank(string name)
        {
            string s = (name ?? "").ToUpperInvariant().Replace('A', 'А').Replace('B', 'В').Replace('C', 'С')
                .Replace(" ", "").Replace("-", "");
            if (s.Contains("А500")) return 1;
            if (s.Contains("А400") || s.Contains("АIII")) return 2;
            if (s.Contains("АII")) return 9;
            if (s.Contains("А240") || s.Contains("АI")) return 3;
            if (s.Contains("В500")) return 4;
            if (s.Contains("А600")) return 5;
            return 9;
        }

        /// <summary>When the form is shown, every drop-down list in it jumps to the first item containing the letters typed.</summary>
        public static void AttachOnShown(Form form)
        {
            form.Shown += (o, e) => Attach(form);
        }

        private static void Attach(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is ComboBox cb && cb.DropDownStyle == ComboBoxStyle.DropDownList)
                {
                    string typed = "";
                    DateTime last = DateTime.MinValue;
                    cb.KeyPress += (o, e) =>
                    {
                        if (char.IsControl(e.KeyChar)) return;
                        // Letters typed within a second of each other make one search text.
                        typed = (DateTime.Now - last).TotalSeconds < 1 ? typed + e.KeyChar : e.KeyChar.ToString();
                        last = DateTime.Now;
                        for (int i = 0; i < cb.Items.Count; i++)
                            if ((cb.GetItemText(cb.Items[i]) ?? "").IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0)
                            { cb.SelectedIndex = i; break; }
                        e.Handled = true;
                    };
                }
                Attach(c);
            }
        }
    }
}
