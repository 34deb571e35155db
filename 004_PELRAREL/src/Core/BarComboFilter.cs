using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PelraRel.Core
{
    /// <summary>
    /// Арматура турлари рўйхатлари учун: синф тартиби (ClassRank) ва рўйхатда диаметр рақамини ёзиб
    /// мос турни танлаш (AttachOnShown).
    /// </summary>
    public static class BarComboFilter
    {
        /// <summary>
        /// Class order of a bar type name: А500(С) 1, А400 2, А240 3, В500С 4, А600 5; any other
        /// class 9 (not in the ВРС template). Cyrillic and Latin letters count alike.
        /// </summary>
        public static int ClassRank(string name)
        {
            string n = (name ?? string.Empty).ToUpperInvariant().Replace('А', 'A').Replace('В', 'B').Replace('С', 'C').Replace(" ", "");
            if (n.Contains("A500")) return 1;
            if (n.Contains("A400") || n.Contains("AIII")) return 2;
            if (n.Contains("A240") || n.Contains("AI") && !n.Contains("AII")) return 3;
            if (n.Contains("B500")) return 4;
            if (n.Contains("A600")) return 5;
            return 9;
        }

        /// <summary>
        /// When the form is shown, every drop-down list on it takes typed digits (within a second)
        /// as a diameter and selects the first item whose text holds that number.
        /// </summary>
        public static void AttachOnShown(Form form)
        {
            form.Shown += (s, e) => Attach(form);
        }

        private static void Attach(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is ComboBox cmb && cmb.DropDownStyle == ComboBoxStyle.DropDownList) Hook(cmb);
                Attach(c);
            }
        }

        private static void Hook(ComboBox cmb)
        {
            string typed = string.Empty;
            DateTime last = DateTime.MinValue;
            cmb.KeyPress += (s, e) =>
            {
                if (!char.IsDigit(e.KeyChar)) return;
                if ((DateTime.Now - last).TotalSeconds > 1) typed = string.Empty;
                last = DateTime.Now;
                typed += e.KeyChar;
                var rx = new Regex(@"(^|\D)" + typed + @"(\D|$)");
                for (int i = 0; i < cmb.Items.Count; i++)
                    if (rx.IsMatch(cmb.GetItemText(cmb.Items[i]))) { cmb.SelectedIndex = i; break; }
                e.Handled = true;
            };
        }
    }
}
