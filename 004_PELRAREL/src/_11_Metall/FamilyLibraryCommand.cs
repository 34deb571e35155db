/*
 * Shows a catalogue of downloadable families as a thumbnail grid and loads the ones the user picks
 * into an open project. FamilyCatalog.Load supplies the items. Show marks which family names are
 * already in the project and opens FamilyLibraryForm. It then loads each chosen item inside one
 * transaction and ends with a count summary. The form decodes each item's base64 PNG preview once,
 * renders a 128×128 tile per item, and rebuilds the list on every search keystroke. Selecting an
 * item fills the details pane, and double-clicking does the same as the load button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel.Core.Services;
using PelraRel.Core.UI;
using IoPath = System.IO.Path;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Panel = System.Windows.Forms.Panel;
using TextBox = System.Windows.Forms.TextBox;
using View = System.Windows.Forms.View;

namespace PelraRel._11_Metall
{
    /// <summary>«Оилалар кутубхонаси»: превью ва тавсиф билан танлаб юклаш.</summary>
    [Transaction(TransactionMode.Manual)]
    public class FamilyLibraryCommand : IExternalCommand
    {
        internal static string Title => "PelraRel — " + Lang.Pick("Оилалар кутубхонаси", "Библиотека семейств");

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A failed license check ends the command before any document or catalogue work
            // happens.
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            var doc = commandData.Application.ActiveUIDocument?.Document;
            // Family documents are turned away because the command needs a project to load
            // families into.
            if (doc == null || doc.IsFamilyDocument)
            {
                LTaskDialog.Show(Title, Lang.Pick("Лойиҳа файлини очинг.", "Откройте файл проекта."));
                return Result.Cancelled;
            }
            try
            {
                // The Result only tells Revit whether at least one family was newly loaded;
                // cancelling or loading nothing counts as Cancelled.
                return Show(doc) ? Result.Succeeded : Result.Cancelled;
            }
            catch (Exception ex)
            {
                // The exception is reported without rethrowing, so Revit gets Failed instead of an
                // unhandled error.
                CrashReporter.Report(nameof(FamilyLibraryCommand), ex, "command", false); LTaskDialog.Show(Title, ex.Message);
                return Result.Failed;
            }
        }

        internal static bool Show(Document doc)
        {
            string source;
            // source describes where the catalogue came from and is shown both in the error
            // message and in the form's footer.
            var catalog = FamilyCatalog.Load(out source);
            if (catalog == null || catalog.Items == null || catalog.Items.Count == 0)
            {
                LTaskDialog.Show(Title, Lang.Pick("Кутубхона каталоги олинмади: ", "Не удалось получить каталог библиотеки: ") + source + Lang.Pick("\nИнтернет алоқасини текширинг.", "\nПроверьте подключение к интернету."));
                return false;
            }
            // Names are compared case-insensitively, so "Stoyka" and "STOYKA" count as the same
            // family when items are marked as already present.
            var inProject = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Select(f => f.Name), StringComparer.OrdinalIgnoreCase);

            List<FamilyCatalog.Item> chosen;
            using (var form = new FamilyLibraryForm(catalog.Items, inProject, source))
            {
                // If the dialog is closed or nothing is selected, the method returns before any
                // transaction opens, so the document is left untouched.
                if (form.ShowDialog() != DialogResult.OK || form.Selected.Count == 0) return false;
                chosen = form.Selected;
            }

            var loaded = new List<string>();
            int n = 0, already = 0, failed = 0;
            // All chosen items load inside one transaction, which gives one undo step; it is
            // committed even when some items failed.
            using (var t = new Transaction(doc, Lang.Pick("PelraRel — оилаларни юклаш", "PelraRel — загрузка семейств")))
            {
                t.Start();
                foreach (var item in chosen)
                {
                    // Each item is checked again against the live document here; the form's ✓ mark
                    // is only a display hint.
                    if (FamilyCatalog.Find(doc, item) != null)
                    {
                        already++;
                    }
                    else if (FamilyCatalog.LoadItem(doc, item, loaded) != null)
                    {
                        // Only items that LoadItem returns non-null for are counted as loaded; the
                        // three counters add up to chosen.Count.
                        n++;
                    }
                    else
                    {
                        failed++;
                    }
                }
                t.Commit();
            }
            var sb = new StringBuilder();
            sb.AppendLine(Lang.Pick("Юкланди: ", "Загружено: ") + n);
            if (already > 0) sb.AppendLine(Lang.Pick("Лойиҳада аллақачон бор: ", "Уже были в проекте: ") + already);
            if (failed > 0) sb.AppendLine(Lang.Pick("Юкланмади: ", "Не загружено: ") + failed);
            // loaded is filled by LoadItem and may repeat names, so it is deduplicated and only
            // the first 10 are listed.
            foreach (var x in loaded.Distinct().Take(10)) sb.AppendLine("• " + x);
            LTaskDialog.Show(Title, sb.ToString().TrimEnd());
            // A run where every item was already present or failed returns false.
            return n > 0;
        }
    }

    /// <summary>Оилалар руйхати ва уларнинг превью/тавсифлари.</summary>
    internal sealed class FamilyLibraryForm : PelrarelForm
    {
        /// <summary>
        /// Size in pixels of each square tile; the tiles, the ImageList size and the drawing
        /// offsets in Tile all use it.
        /// </summary>
        private const int Thumb = 128;
        private readonly List<FamilyCatalog.Item> _items;
        private readonly HashSet<string> _inProject;
        private readonly ListView _list;
        private readonly TextBox _search;
        private readonly PictureBox _big;
        private readonly Label _title, _desc, _types;
        private readonly Button _load;
        private readonly ImageList _images;
        /// <summary>
        /// Decoded previews keyed by item; each entry is filled once in the constructor and can be
        /// null when there is no preview or it would not decode.
        /// </summary>
        private readonly Dictionary<FamilyCatalog.Item, Image> _previews = new Dictionary<FamilyCatalog.Item, Image>();

        /// <summary>
        /// Holds the items chosen when the load button was pressed; the caller reads it only after
        /// DialogResult.OK.
        /// </summary>
        public List<FamilyCatalog.Item> Selected { get; private set; } = new List<FamilyCatalog.Item>();

        public FamilyLibraryForm(List<FamilyCatalog.Item> items, HashSet<string> inProject, string source)
        {
            // A null catalogue list becomes an empty one, so the loops below simply add nothing.
            _items = items ?? new List<FamilyCatalog.Item>();
            _inProject = inProject ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            Text = "PelraRel — " + Lang.Pick("Оилалар кутубхонаси", "Библиотека семейств");
            Width = 1000; Height = 680; MinimumSize = new Size(760, 480);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.0f);

            // превьюларни декод килиб олиш
            foreach (var it in _items) _previews[it] = Decode(it.Preview);

            // Пастки панель: юклаш + изоҳ
            var bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 48,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 6, 10, 0)
            };
            var cancel = new Button { Width = 100, Height = 34, Text = Lang.Pick("Ёпиш", "Закрыть"), DialogResult = DialogResult.Cancel };
            // Starts disabled; ShowSelected enables it only while at least one list item is
            // selected.
            _load = new Button { Width = 170, Height = 34, Text = Lang.Pick("Лойиҳага юклаш", "Загрузить в проект"), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Enabled = false };
            _load.Click += (s, e) =>
            {
                // Items are recovered from each ListViewItem's Tag, which Fill sets to the
                // catalogue item.
                Selected = _list.SelectedItems.Cast<ListViewItem>().Select(x => (FamilyCatalog.Item)x.Tag).ToList();
                if (Selected.Count == 0) return;
                DialogResult = DialogResult.OK; Close();
            };
            var hint = new Label
            {
                Text = Lang.Pick("Манба: ", "Источник: ") + source + "   •   " + Lang.Pick("Оилалар: ", "Семейств: ") + _items.Count,
                AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(3, 10, 20, 3)
            };
            // The panel flows right to left, so Close ends up rightmost, then the load button,
            // then the source/count hint.
            bottom.Controls.Add(cancel);
            bottom.Controls.Add(_load);
            bottom.Controls.Add(hint);
            Controls.Add(bottom);
            // Esc closes the dialog with DialogResult.Cancel.
            CancelButton = cancel;

            // Ўнг: тафсилот
            var detail = new Panel { Dock = DockStyle.Right, Width = 300, Padding = new Padding(10) };
            _big = new PictureBox
            {
                Dock = DockStyle.Top, Height = 240, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            _title = new Label { Dock = DockStyle.Top, Height = 46, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Padding = new Padding(0, 8, 0, 0) };
            _desc = new Label { Dock = DockStyle.Top, Height = 120 };
            _types = new Label { Dock = DockStyle.Fill, ForeColor = Color.DimGray };
            // Top-docked controls added later are laid out first, so adding them in reverse puts
            // the preview on top, then the title and description, with the type list filling what
            // is left.
            detail.Controls.Add(_types);
            detail.Controls.Add(_desc);
            detail.Controls.Add(_title);
            detail.Controls.Add(_big);
            Controls.Add(detail);

            // Юқорида қидириш
            var top = new Panel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(10, 8, 10, 0) };
            var lbl = new Label { Text = Lang.Pick("Қидириш:", "Поиск:"), AutoSize = true, Left = 10, Top = 11 };
            _search = new TextBox { Left = 80, Top = 7, Width = 320 };
            _search.TextChanged += (s, e) => Fill();
            top.Controls.Add(lbl);
            top.Controls.Add(_search);
            Controls.Add(top);

            // Ўртада: расмлар руйхати
            _images = new ImageList { ImageSize = new Size(Thumb, Thumb), ColorDepth = ColorDepth.Depth32Bit };
            _list = new ListView
            {
                Dock = DockStyle.Fill, View = View.LargeIcon, LargeImageList = _images,
                MultiSelect = true, HideSelection = false, ShowGroups = true, BackColor = Color.White
            };
            _list.SelectedIndexChanged += (s, e) => ShowSelected();
            _list.DoubleClick += (s, e) => _load.PerformClick();
            Controls.Add(_list);
            // Bringing the list to the front makes its Fill dock lay out last, so it takes only
            // the space left by the bottom, right and top panels.
            _list.BringToFront();

            // Image keys are the item's index as a string, the same key Fill uses, so a tile stays
            // matched to its item when the search hides others.
            for (int i = 0; i < _items.Count; i++)
            {
                var bmp = Tile(_previews[_items[i]], _inProject.Contains(_items[i].Family ?? string.Empty));
                _images.Images.Add(i.ToString(), bmp);
            }
            // The first Fill shows every item, because the search box is still empty.
            Fill();
        }

        /// <summary>
        /// Rebuilds the list from scratch on each search change, keeping catalogue order and
        /// creating a group only when one of its items matches.
        /// </summary>
        private void Fill()
        {
            string q = (_search.Text ?? string.Empty).Trim();
            _list.BeginUpdate();
            _list.Items.Clear();
            _list.Groups.Clear();
            var groups = new Dictionary<string, ListViewGroup>();
            for (int i = 0; i < _items.Count; i++)
            {
                var it = _items[i];
                string hay = (it.Title + " " + it.Family + " " + it.GroupTitle + " " + (it.Desc == null ? "" : it.Desc.Value))
                    .ToLowerInvariant();
                // Both the haystack and the query are lower-cased, so the Ordinal search works
                // case-insensitively. For example, "Stoyka" matches a title containing "stoyka",
                // and an empty query keeps every item.
                if (q.Length > 0 && hay.IndexOf(q.ToLowerInvariant(), StringComparison.Ordinal) < 0) continue;
                ListViewGroup g;
                if (!groups.TryGetValue(it.GroupTitle, out g))
                {
                    g = new ListViewGroup(it.GroupTitle, it.GroupTitle);
                    groups[it.GroupTitle] = g;
                    _list.Groups.Add(g);
                }
                string caption = it.Title + (_inProject.Contains(it.Family ?? string.Empty) ? "  ✓" : "");
                var lv = new ListViewItem(caption, i.ToString()) { Tag = it, Group = g, ToolTipText = it.Family };
                _list.Items.Add(lv);
            }
            _list.EndUpdate();
            // Clearing the items drops the selection, so the detail pane is reset here and the
            // load button is disabled again.
            ShowSelected();
        }

        private void ShowSelected()
        {
            // Only the first selected item is shown in detail, even when several are selected for
            // loading.
            var it = _list.SelectedItems.Count > 0 ? (FamilyCatalog.Item)_list.SelectedItems[0].Tag : null;
            _load.Enabled = _list.SelectedItems.Count > 0;
            if (it == null)
            {
                _big.Image = null;
                _title.Text = Lang.Pick("Оилани танланг", "Выберите семейство");
                _desc.Text = Lang.Pick("Бир нечтасини Ctrl билан танлаш мумкин. Икки марта босиш — юклаш.", "Можно выбрать несколько с Ctrl. Двойной щелчок — загрузить.");
                _types.Text = string.Empty;
                return;
            }
            // A null preview leaves the picture box blank.
            _big.Image = _previews[it];
            _title.Text = it.Title;
            bool has = _inProject.Contains(it.Family ?? string.Empty);
            _desc.Text =
                (it.Desc == null ? "" : it.Desc.Value) + Environment.NewLine + Environment.NewLine +
                Lang.Pick("Оила: ", "Семейство: ") + it.Family + (string.IsNullOrEmpty(it.Category) ? "" : Environment.NewLine + Lang.Pick("Категория: ", "Категория: ") + it.Category) + Environment.NewLine +
                (has ? Lang.Pick("✓ Лойиҳада бор", "✓ Уже есть в проекте") : Lang.Pick("Лойиҳада йўқ", "Нет в проекте"));
            // At most 20 type names are listed, which keeps the label readable for large families.
            _types.Text = it.Types != null && it.Types.Count > 0
                ? Lang.Pick("Турлари:", "Типоразмеры:") + Environment.NewLine + string.Join(Environment.NewLine, it.Types.Take(20))
                : string.Empty;
        }

        // ---------------------------------------------------------------------
        // Превью: base64(PNG) → ImageList учун 128×128 квадрат плитка.
        // ---------------------------------------------------------------------
        private static Image Decode(string b64)
        {
            // Items without a preview get null, and Tile then draws a text placeholder.
            if (string.IsNullOrEmpty(b64)) return null;
            try
            {
                // The decoded image is copied into a new Bitmap before the stream is disposed,
                // because an Image from Image.FromStream needs its stream kept open.
                using (var ms = new MemoryStream(Convert.FromBase64String(b64)))
                using (var img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch
            {
                // Bad base64 or unreadable image data also gives null instead of stopping the form
                // from opening.
                return null;
            }
        }

        /// <summary>
        /// Draws a white 128×128 tile with the preview scaled to fit, a grey border, and a green
        /// check badge in the top-right corner when the family is already in the project.
        /// </summary>
        private static Image Tile(Image src, bool inProject)
        {
            var bmp = new Bitmap(Thumb, Thumb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                if (src != null)
                {
                    // Scales to fit a 120×120 area while keeping the aspect ratio, and small
                    // images are enlarged too. For a 400×200 preview, k = min(120/400, 120/200) =
                    // 0.3, so it is drawn at 120×60 from (4, 34).
                    double k = Math.Min((double)(Thumb - 8) / src.Width, (double)(Thumb - 8) / src.Height);
                    int w = (int)(src.Width * k), h = (int)(src.Height * k);
                    g.DrawImage(src, (Thumb - w) / 2, (Thumb - h) / 2, w, h);
                }
                else
                {
                    using (var f = new Font("Segoe UI", 9f))
                        g.DrawString(Lang.Pick("превью йўқ", "нет превью"), f, Brushes.Gray, 22, Thumb / 2 - 8);
                }
                // The border is drawn at size Thumb − 1 so its right and bottom edges stay inside
                // the bitmap.
                g.DrawRectangle(Pens.Gainsboro, 0, 0, Thumb - 1, Thumb - 1);
                if (inProject)
                {
                    // «✓ Лойиҳада бор» белгиси
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var br = new SolidBrush(Color.FromArgb(46, 160, 67)))
                        g.FillEllipse(br, Thumb - 26, 4, 22, 22);
                    using (var pen = new Pen(Color.White, 2.5f))
                        g.DrawLines(pen, new[] { new Point(Thumb - 20, 15), new Point(Thumb - 16, 20), new Point(Thumb - 9, 10) });
                }
            }
            return bmp;
        }
    }
}
