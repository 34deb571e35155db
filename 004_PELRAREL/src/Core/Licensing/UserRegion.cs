/*
 * Keeps the user's region as a short code in a text file in the license folder, and asks for it
 * once through a modal dialog. The same file holds either a valid region code or a "skip:N"
 * counter. Get treats anything that is not a listed code as unset, and Skips reads the counter.
 * AskIfNeeded shows the dialog at most once per process through a static flag and stops after
 * three dismissals. When a region is chosen, it saves the code and starts a background license
 * refresh.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PelraRel.Core.Licensing
{
    public static class UserRegion
    {
        // (code, uzbek, russian) in display order
        public static readonly (string code, string uz, string ru)[] Regions = new[]
        {
            ("tashkent_city", "Тошкент шаҳри", "г. Ташкент"),
            ("tashkent", "Тошкент вилояти", "Ташкентская область"),
            ("andijan", "Андижон вилояти", "Андижанская область"),
            ("bukhara", "Бухоро вилояти", "Бухарская область"),
            ("fergana", "Фарғона вилояти", "Ферганская область"),
            ("jizzakh", "Жиззах вилояти", "Джизакская область"),
            ("namangan", "Наманган вилояти", "Наманганская область"),
            ("navoiy", "Навоий вилояти", "Навоийская область"),
            ("qashqadaryo", "Қашқадарё вилояти", "Кашкадарьинская область"),
            ("samarqand", "Самарқанд вилояти", "Самаркандская область"),
            ("sirdaryo", "Сирдарё вилояти", "Сырдарьинская область"),
            ("surxondaryo", "Сурхондарё вилояти", "Сурхандарьинская область"),
            ("xorazm", "Хоразм вилояти", "Хорезмская область"),
            ("karakalpakstan", "Қорақалпоғистон Республикаси", "Республика Каракалпакстан"),
            ("abroad", "Ўзбекистондан ташқарида", "За пределами Узбекистана")
        };

        private static string FilePath { get { return Path.Combine(LicenseConfig.Folder, "region.txt"); } }

        private static string Raw()
        {
            // A missing file or any read error gives an empty string, which matches no code and no
            // "skip:" prefix, so callers see an unset region with zero skips.
            try { return File.Exists(FilePath) ? (File.ReadAllText(FilePath) ?? "").Trim() : ""; }
            catch { return ""; }
        }

        private static void Save(string value)
        {
            // Write errors are swallowed, so if nothing was saved the dialog can appear again in a
            // later session.
            try { Directory.CreateDirectory(LicenseConfig.Folder); File.WriteAllText(FilePath, value ?? ""); }
            catch { }
        }

        public static string Get()
        {
            var v = Raw();
            // Returns null for a "skip:N" value or any unlisted text, not only for an empty file.
            return Regions.Any(r => r.code == v) ? v : null;
        }

        public static void Set(string code)
        {
            // Unlisted codes, including null, are ignored and leave the file unchanged.
            if (Regions.Any(r => r.code == code)) Save(code);
        }

        // First-run dialog: shown once per Revit session, max 3 dismissals then never.
        private const int MaxSkips = 3;
        private static bool _askedThisSession;

        private static int Skips()
        {
            var v = Raw();
            // For example, "skip:2" gives 2, while "skip:x" or a saved region code gives 0.
            return v.StartsWith("skip:", StringComparison.Ordinal) && int.TryParse(v.Substring(5), out var n) ? n : 0;
        }

        public static void AskIfNeeded()
        {
            // A saved region overwrites any skip counter, so once Get is non-null the skip count
            // no longer matters.
            if (_askedThisSession || Get() != null || Skips() >= MaxSkips) return;
            _askedThisSession = true;
            using (var form = new RegionForm())
            {
                if (form.ShowDialog() == DialogResult.OK && form.SelectedCode != null)
                {
                    Set(form.SelectedCode);
                    try { LicenseManager.RefreshInBackground(true); } catch { }
                }
                else
                {
                    // Dismissed / closed without choosing — count it, ask again next session (up to 3x)
                    Save("skip:" + (Skips() + 1));
                }
            }
        }

        private sealed class RegionForm : Form
        {
            private readonly ComboBox _list;
            public string SelectedCode { get; private set; }

            public RegionForm()
            {
                Text = "PelraRel";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterScreen;
                MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; TopMost = true;
                Font = new Font("Segoe UI", 10f);
                ClientSize = new Size(420, 170);

                var label = new Label
                {
                    Text = Localization.Lang.Pick(
                        "Қайси вилоятда ишлайсиз? Бу плагинни ҳудудингизга мослаб ривожлантиришимиз учун керак.",
                        "В каком регионе вы работаете? Это поможет нам развивать плагин с учётом вашего региона."),
                    Location = new Point(16, 14),
                    Size = new Size(388, 46)
                };

                _list = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Location = new Point(16, 68),
                    Width = 388,
                    MaxDropDownItems = 16
                };
                _list.Items.Add(Localization.Lang.Pick("— танланг —", "— выберите —"));
                foreach (var r in Regions) _list.Items.Add(Localization.Lang.Pick(r.uz, r.ru));
                // Starting on the placeholder keeps OK disabled until a real region is picked.
                _list.SelectedIndex = 0;

                var ok = new Button { Text = "OK", Location = new Point(212, 118), Size = new Size(92, 32), Enabled = false };
                var skip = new Button { Text = Localization.Lang.Pick("Кейинроқ", "Позже"), Location = new Point(312, 118), Size = new Size(92, 32), DialogResult = DialogResult.Cancel };

                _list.SelectedIndexChanged += (s, e) => ok.Enabled = _list.SelectedIndex > 0;
                // Subtracting 1 skips the placeholder, so index 1 selects "tashkent_city".
                ok.Click += (s, e) => { SelectedCode = Regions[_list.SelectedIndex - 1].code; DialogResult = DialogResult.OK; Close(); };

                Controls.AddRange(new Control[] { label, _list, ok, skip });
                AcceptButton = ok;
                // Escape, the Later button, or closing the window all give a result other than OK,
                // and each is counted as a skip.
                CancelButton = skip;
            }
        }
    }
}
