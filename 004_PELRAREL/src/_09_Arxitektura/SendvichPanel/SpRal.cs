/*
 * Holds a built-in RAL colour table and uses it to paint sandwich-panel Parts of walls in Revit.
 * SpRal parses the table once and finds colours by four-digit code inside free text.
 * SendvichRalCommand gathers leaf Parts from the selection or an interactive pick and reads colour
 * and mode from a form. It widens or narrows the targets to whole walls or rows, then applies a
 * RAL material, renumbers marks and updates a schedule in one transaction. RalCombo is the
 * owner-drawn picker that shows a swatch next to each colour, and SpColorSettings carries the
 * form's choices to the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel._09_Arxitektura.SendvichPanel
{
    /// <summary>Стандарт RAL ранглари (RAL Classic).</summary>
    public static class SpRal
    {
        // "код;HEX;Ном" — 1000 дан 9023 гача.
        private const string Data =
            "1000;CDBA88;Green beige|1001;D0B084;Beige|1002;D2AA6D;Sand yellow|1003;F9A800;Signal yellow|1004;E49E00;Golden yellow|1005;CB8E00;Honey yellow|1006;E29000;Maize yellow|1007;E88C00;Daffodil yellow|1011;AF804F;Brown beige|1012;DDAF27;Lemon yellow|1013;E3D9C6;Oyster white|1014;DDC49A;Ivory|1015;E6D2B5;Light ivory|1016;F1DD38;Sulfur yellow|1017;F6A950;Saffron yellow|1018;FACA30;Zinc yellow|1019;A48F7A;Grey beige|1020;A08F65;Olive yellow|1021;F6B600;Colza yellow|1023;F7B500;Traffic yellow|1024;BA8F4C;Ochre yellow|1026;FFFF00;Luminous yellow|1027;A77F0E;Curry|1028;FF9B00;Melon yellow|1032;E2A300;Broom yellow|1033;F99A1C;Dahlia yellow|1034;EB9C52;Pastel yellow|1035;908370;Pearl beige|1036;80643F;Pearl gold|1037;F09200;Sun yellow|2000;DD7907;Yellow orange|2001;BE4E20;Red orange|2002;C63927;Blood orange|2003;FA842B;Pastel orange|2004;E75B12;Pure orange|2005;FF2300;Luminous orange|2007;FFA421;Luminous bright orange|2008;F3752C;Bright red orange|2009;E15501;Traffic orange|2010;D4652F;Signal orange|2011;EC7C25;Deep orange|2012;DB6A50;Salmon orange|2013;954527;Pearl orange|2017;FA4402;RAL orange|3000;AB2524;Flame red|3001;A02128;Signal red|3002;A1232B;Carmine red|3003;8D1D2C;Ruby red|3004;701F29;Purple red|3005;5E2028;Wine red|3007;402225;Black red|3009;703731;Oxide red|3011;7E292C;Brown red|3012;CB8D73;Beige red|3013;9C322E;Tomato red|3014;D47479;Antique pink|3015;E1A6AD;Light pink|3016;AC4034;Coral red|3017;D3545F;Rose|3018;D14152;Strawberry red|3020;C1121C;Traffic red|3022;D56D56;Salmon pink|3024;F70000;Luminous red|3026;FF0000;Luminous bright red|3027;B42041;Raspberry red|3028;E72512;Pure red|3031;AC323B;Orient red|3032;711521;Pearl ruby red|3033;B24C43;Pearl pink|4001;8A5A83;Red lilac|4002;933D50;Red violet|4003;D15B8F;Heather violet|4004;691639;Claret violet|4005;83639D;Blue lilac|4006;992572;Traffic purple|4007;4A203B;Purple violet|4008;904684;Signal violet|4009;A38995;Pastel violet|4010;C63678;Telemagenta|4011;8773A1;Pearl violet|4012;6B6880;Pearl blackberry|5000;384C70;Violet blue|5001;1F4764;Green blue|5002;2B2C7C;Ultramarine blue|5003;2A3756;Sapphire blue|5004;1D1F2A;Black blue|5005;154889;Signal blue|5007;41678D;Brilliant blue|5008;313C48;Grey blue|5009;2E5978;Azure blue|5010;13447C;Gentian blue|5011;232C3F;Steel blue|5012;3481B8;Light blue|5013;232D53;Cobalt blue|5014;6C7C98;Pigeon blue|5015;2874B2;Sky blue|5017;0E518D;Traffic blue|5018;21888F;Turquoise blue|5019;1A5784;Capri blue|5020;0B4151;Ocean blue|5021;07737A;Water blue|5022;2F2A5A;Night blue|5023;4D668E;Distant blue|5024;6A93B0;Pastel blue|5025;296478;Pearl gentian blue|5026;102C54;Pearl night blue|6000;327662;Patina green|6001;28713E;Emerald green|6002;276235;Leaf green|6003;4B573E;Olive green|6004;0E4243;Blue green|6005;0F4336;Moss green|6006;40433B;Grey olive|6007;283424;Bottle green|6008;35382E;Brown green|6009;26392F;Fir green|6010;3E753B;Grass green|6011;68825B;Reseda green|6012;31403D;Black green|6013;797C5A;Reed green|6014;444337;Yellow olive|6015;3D403A;Black olive|6016;026A52;Turquoise green|6017;468641;May green|6018;48A43F;Yellow green|6019;B7D9B1;Pastel green|6020;354733;Chromium green|6021;86A47C;Pale green|6022;3E3C32;Brown olive|6024;008754;Traffic green|6025;53753C;Fern green|6026;005D52;Opal green|6027;81C0BB;Light green|6028;2D5546;Pine green|6029;007243;Mint green|6032;0F8558;Signal green|6033;478A84;Mint turquoise|6034;7FB0B2;Pastel turquoise|6035;1B542C;Pearl green|6036;005D4C;Pearl opal green|6037;25E712;Pure green|6038;00F700;Luminous green|7000;7E8B92;Squirrel grey|7001;8F999F;Silver grey|7002;817F68;Olive grey|7003;7A7B6D;Moss grey|7004;9EA0A1;Signal grey|7005;6B716F;Mouse grey|7006;756F61;Beige grey|7008;746643;Khaki grey|7009;5B6259;Green grey|7010;575D57;Tarpaulin grey|7011;555D61;Iron grey|7012;596163;Basalt grey|7013;555548;Brown grey|7015;51565C;Slate grey|7016;373F43;Anthracite grey|7021;2E3234;Black grey|7022;4B4D46;Umbra grey|7023;818479;Concrete grey|7024;474A50;Graphite grey|7026;374447;Granite grey|7030;939388;Stone grey|7031;5D6970;Blue grey|7032;B9B9A8;Pebble grey|7033;818979;Cement grey|7034;939176;Yellow grey|7035;CBD0CC;Light grey|7036;9A9697;Platinum grey|7037;7C7F7E;Dusty grey|7038;B4B8B0;Agate grey|7039;6B695F;Quartz grey|7040;9DA3A6;Window grey|7042;8F9695;Traffic grey A|7043;4E5451;Traffic grey B|7044;BDBDB2;Silk grey|7045;91969A;Telegrey 1|7046;82898E;Telegrey 2|7047;CFD0CF;Telegrey 4|7048;888175;Pearl mouse grey|8000;887142;Green brown|8001;9C6B30;Ochre brown|8002;7B5141;Signal brown|8003;80542F;Clay brown|8004;8F4E35;Copper brown|8007;6F4A2F;Fawn brown|8008;6F4F28;Olive brown|8011;5A3A29;Nut brown|8012;673831;Red brown|8014;49392D;Sepia brown|8015;633A34;Chestnut brown|8016;4C2F26;Mahogany brown|8017;44322D;Chocolate brown|8019;3F3A3A;Grey brown|8022;211F20;Black brown|8023;A65E2F;Orange brown|8024;79553C;Beige brown|8025;755C49;Pale brown|8028;4E3B2B;Terra brown|8029;773C27;Pearl copper|9001;EFEBDC;Cream|9002;DDDED4;Grey white|9003;F4F8F4;Signal white|9004;2E3032;Signal black|9005;0A0A0D;Jet black|9006;A5A8A6;White aluminium|9007;8F8F8C;Grey aluminium|9010;F7F9EF;Pure white|9011;1C1C1C;Graphite black|9012;FFFDE6;Clean room white|9016;F7FBF5;Traffic white|9017;2A2D2F;Traffic black|9018;CFD3CD;Papyrus white|9022;858583;Pearl light grey|9023;7E8182;Pearl dark grey";

        /// <summary>
        /// Parsed cache of the table. It stays null until All is first read, and after that every
        /// caller gets the same list and the same RalColor instances.
        /// </summary>
        private static List<RalColor> _all;
        public static IReadOnlyList<RalColor> All
        {
            get
            {
                // The table is parsed only on the first read. Later reads return the cached list,
                // so reference comparisons against its items, as in RalCombo.SelectCode, keep
                // working.
                if (_all == null)
                {
                    var list = new List<RalColor>();
                    // Entries are separated by '|' and their fields by ';'.
                    foreach (var item in Data.Split('|'))
                    {
                        var p = item.Split(';');
                        // Any entry that does not split into exactly three fields is skipped
                        // silently rather than raising an error.
                        if (p.Length == 3) list.Add(new RalColor(p[0], p[1], p[2]));
                    }
                    _all = list;
                }
                return _all;
            }
        }

        /// <summary>Матндан RAL кодни излаб беради. "RAL 5019", "RAL_5019", "5019", "RAL5019" — ҳаммаси 5019.</summary>
        public static RalColor Find(string text)
        {
            // Null, empty or blank text gives null, the same result as text that contains no known
            // code.
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Тўрт рақамнинг олдида ва кейинида рақам бўлмаслиги керак — "15019" ичидаги "5019"га тушиб кетмаслиги учун;
            // топилганлар охиргисидан бошлаб текширилади.
            var ms = Regex.Matches(text, @"(?<!\d)\d{4}(?!\d)");
            // Scanning from the last match means a later code wins. For "RAL 1000 / 5019" the loop
            // checks 5019 first and returns it. The lookarounds mean "15019" produces no match at
            // all.
            for (int i = ms.Count - 1; i >= 0; i--)
            {
                string digits = ms[i].Value;
                // A colour matches when its Code ends with the four digits. A four-digit group
                // that is not in the table falls through to the next earlier match.
                var hit = All.FirstOrDefault(c => c.Code.EndsWith(digits, StringComparison.Ordinal));
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>Ном ичидан RAL кодни олади (масалан "СП-1 (RAL_5019)" — 5019).</summary>
        public static string CodeInName(string name)
        {
            // The search starts at the first "RAL", with case ignored, so digits that come before
            // the marker are not searched.
            if (string.IsNullOrEmpty(name)) return null;
            int i = name.IndexOf("RAL", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            // For "СП-1 (RAL_5019)" the substring is "RAL_5019)" and Find returns the colour coded
            // 5019. Without a match the result is null, not an empty string.
            return Find(name.Substring(i))?.Code;
        }
    }

    /// <summary>Сэндвич панелларга RAL ранг бериш — танланган панелларга, бутун деворга ёки қаторлар бўйича.</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class SendvichRalCommand : IExternalCommand
    {
        private const string Title = "PelraRel - Панел ранги (RAL)";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A failed license check ends the command as Cancelled before any document access.
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            var uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null) return Result.Cancelled;
            var doc = uidoc.Document;

            try
            {
                // This engine uses default settings and serves only to resolve host walls before
                // the mark prefix is known. A second engine is built further down once the prefix
                // has been detected.
                var probe = new SendvichEngine(doc, new SendvichSettings());
                var parts = PickedPanels(uidoc, probe);
                // A null result means the user cancelled the pick. An empty list means nothing
                // usable was selected, and that case gets an explanatory dialog instead.
                if (parts == null) return Result.Cancelled;
                if (parts.Count == 0)
                {
                    LTaskDialog.Show(Title, "Сэндвич панел (Part) танланмади. Аввал «Сэндвич панеллар» буйруғи билан деворни панелларга бўлинг.");
                    return Result.Cancelled;
                }

                // Several panels share one host wall, so walls are de-duplicated by Id. Parts
                // whose host cannot be resolved are dropped.
                var walls = parts.Select(id => probe.HostWall(doc.GetElement(id))).Where(w => w != null)
                    .GroupBy(w => w.Id).Select(g => g.First()).ToList();

                SpColorSettings opt;
                using (var f = new SendvichRalForm($"Танланган панеллар: {parts.Count} та,  деворлар: {walls.Count} та."))
                {
                    if (RevitOwner.Show(f) != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
                    opt = f.Settings;
                }

                // The prefix comes from existing marks on the chosen panels, such as "СП-" from
                // "СП-12". When none yields a prefix, the default "СП-" is used.
                string prefix = DetectPrefix(doc, parts) ?? "СП-";
                var engine = new SendvichEngine(doc, new SendvichSettings { Prefix = prefix });

                // Танланган панелларнинг деворлари.
                var selectedWalls = new HashSet<ElementId>(walls.Select(w => w.Id));
                // Collects every model panel the engine knows about. The WholeWall and row modes
                // then filter this set to the selected walls.
                var models = engine.CollectModelPanels();
                List<ElementId> targets;
                // ExactlyThis paints only the chosen Parts. WholeWall paints every panel on their
                // walls. Any other mode picks panels by horizontal row within each wall.
                if (opt.Mode == SpColorMode.ExactlyThis)
                {
                    targets = parts;
                }
                else if (opt.Mode == SpColorMode.WholeWall)
                {
                    // Panels on walls that hold none of the selected Parts are left out.
                    targets = models.Where(p => selectedWalls.Contains(p.WallId)).Select(p => p.Id).ToList();
                }
                else
                {
                    targets = new List<ElementId>();
                    foreach (var grp in models.Where(p => selectedWalls.Contains(p.WallId)).GroupBy(p => p.WallId))
                    {
                        // Bottom elevations are converted from feet to millimetres (304.8 mm per
                        // foot) and rounded to 10 mm steps. For example, 0 ft becomes 0 and about
                        // 3.937 ft (1200 mm) becomes 120. Panels whose bottoms round to the same
                        // step count as one row.
                        var levels = grp.Select(p => Math.Round(p.ZMin * 304.8 / 10.0)).Distinct().OrderBy(z => z).ToList();
                        foreach (var pn in grp)
                        {
                            // With levels [0, 120, 240], a panel at step 120 has index 1 and so
                            // row 2. RowFrom 2 and RowTo 3 include it, and both bounds are
                            // inclusive.
                            int row = levels.IndexOf(Math.Round(pn.ZMin * 304.8 / 10.0)) + 1;   // 1-қатор — пастки
                            if (row >= opt.RowFrom && row <= opt.RowTo) targets.Add(pn.Id);
                        }
                    }
                }
                if (targets.Count == 0)
                {
                    LTaskDialog.Show(Title, "Танланган шартга мос панел топилмади.");
                    return Result.Cancelled;
                }

                // If an exception escapes before Commit, disposing the transaction rolls back
                // every change made inside it.
                using (var tx = new Transaction(doc, "Сэндвич панеллар: " + opt.Ral.Code))
                {
                    // Quiet is applied to the transaction before Start is called.
                    SendvichPanelCommand.Quiet(tx);
                    tx.Start();
                    // The RAL material is ensured using the core material of the first wall. If
                    // walls is empty, null is passed.
                    ElementId materialId = engine.EnsureRalMaterial(opt.Ral,
                        SendvichEngine.WallCoreMaterial(walls.FirstOrDefault()));
                    int n = engine.ApplyMaterial(targets, materialId);
                    // The document is regenerated after the material change, so that panels
                    // collected again and marked afterwards reflect the current model.
                    doc.Regenerate();
                    var all = engine.CollectModelPanels();
                    engine.AssignMarks(all);
                    // Marks are reassigned over all panels, not only the painted ones, and the
                    // schedule is created or refreshed inside the same transaction.
                    var schedule = engine.EnsureSchedule();            // мавжуд бўлса янгиланади, бўлмаса ясалади
                    tx.Commit();

                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine($"{opt.Ral} — {n} та панелга берилди.");
                    if (schedule != null) sb.AppendLine($"Ведомость: «{schedule.Name}».");
                    sb.AppendLine("Спецификация: «Спецификация стеновых сэндвич-панелей».");
                    sb.AppendLine();
                    sb.Append(SendvichPanelCommand.MarkSummary(all));
                    LTaskDialog.Show(Title, sb.ToString());
                    return Result.Succeeded;
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported, copied into Revit's message, shown to the user and
                // returned as Failed.
                CrashReporter.Report(Title, ex, "sendvich-ral", false);
                message = ex.Message;
                LTaskDialog.Show(Title, "Хато: " + ex.Message);
                return Result.Failed;
            }
        }

        // ===================== Панел танлаш =====================
        // Part танланса шу олинади; девор танланса унга қарашли барг панеллар олинади; ҳеч нима танланмаса — фойдаланувчидан сўралади.
        // Фақат бош (барг) Партлар олинади.

        /// <summary>Фақат бош (барг) Партларни қабул қилади.</summary>
        private sealed class LeafPartFilter : ISelectionFilter
        {
            private readonly Document _doc;
            public LeafPartFilter(Document doc) { _doc = doc; }
            /// <summary>
            /// Only Parts that have no Parts of their own are accepted, so parent Parts that were
            /// split further cannot be picked.
            /// </summary>
            public bool AllowElement(Element e)
                => e is Part && !PartUtils.HasAssociatedParts(_doc, e.Id);
            /// <summary>
            /// References are never accepted, so the pick selects whole elements only.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        private static List<ElementId> PickedPanels(UIDocument uidoc, SendvichEngine probe)
        {
            var doc = uidoc.Document;
            var parts = new List<ElementId>();
            foreach (var id in uidoc.Selection.GetElementIds())
            {
                var el = doc.GetElement(id);
                // A selected leaf Part is taken as it is. A selected wall that has Parts
                // contributes its leaf Parts, because GetAssociatedParts is called with parent
                // Parts excluded and all descendants included.
                if (el is Part && !PartUtils.HasAssociatedParts(doc, id)) parts.Add(id);
                else if (el is Wall && PartUtils.HasAssociatedParts(doc, id))
                    parts.AddRange(PartUtils.GetAssociatedParts(doc, id, false, true));   // девор танланса унга қарашли барг панеллар
            }
            // Distinct removes duplicates that appear when both a wall and one of its Parts are
            // selected. When anything was collected, no interactive pick is started.
            if (parts.Count > 0) return parts.Distinct().ToList();

            try   // ҳеч нима танланмаса — панелларни танлашни сўраймиз
            {
                // Pressing Escape in the pick throws OperationCanceledException, which is turned
                // into null so the caller can cancel quietly.
                return uidoc.Selection
                    .PickObjects(ObjectType.Element, new LeafPartFilter(doc),
                        "Ранг бериладиган сэндвич панелларни танланг (рамка билан ҳам бўлади) ва «Готово»ни босинг")
                    .Select(r => r.ElementId).Distinct().ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }
        }

        /// <summary>
        /// Reads ADSK_Позиция first and falls back to the built-in Mark. Panels with neither are
        /// skipped, and the first panel that yields a prefix decides the result.
        /// </summary>
        private static string DetectPrefix(Document doc, List<ElementId> parts)
        {
            foreach (var d in parts)
            {
                string s = doc.GetElement(d)?.LookupParameter("ADSK_Позиция")?.AsString();
                if (string.IsNullOrEmpty(s))
                    s = doc.GetElement(d)?.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                if (string.IsNullOrEmpty(s)) continue;
                // Moves k back over the trailing digits, so for "СП-12" k stops at 3.
                int k = s.Length; while (k > 0 && char.IsDigit(s[k - 1])) k--;
                // A value made only of digits (k is 0) or one with no trailing digits (k equals
                // the length) gives no prefix, and the loop goes on to the next panel.
                if (k > 0 && k < s.Length) return s.Substring(0, k);
            }
            return null;
        }
    }

    /// <summary>RAL рангларини намунаси билан кўрсатадиган ComboBox (1000–9023).</summary>
    public sealed class RalCombo : System.Windows.Forms.ComboBox
    {
        public const string NoColor = "(девор материали)";

        /// <summary>
        /// allowNone adds the "no colour" entry that falls back to the wall material.
        /// </summary>
        public RalCombo(bool allowNone)
        {
            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            ItemHeight = 20;
            MaxDropDownItems = 16;
            AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            // With allowNone, index 0 is the no-colour entry, so the initial selection is that
            // entry. Otherwise index 0 is the first RAL colour.
            if (allowNone) Items.Add(NoColor);
            foreach (var c in SpRal.All) Items.Add(c);
            SelectedIndex = 0;
        }

        /// <summary>
        /// Returns null for the no-colour entry, because its text holds no four-digit code. Text
        /// that is typed but not listed is resolved through SpRal.Find.
        /// </summary>
        public RalColor Value
        {
            get
            {
                // Text is trimmed so that surrounding spaces do not stop an exact match with an
                // item's text.
                string t = (Text ?? "").Trim();
                // Аввал рўйхатдаги элемент матни бўйича.
                foreach (var it in Items) if (it is RalColor rc && rc.ToString() == t) return rc;
                // Бўлмаса матндан код бўйича ("RAL 5019" ва "5019" иккаласи ҳам).
                return SpRal.Find(t);
            }
        }

        // Фокус олганда матн тўлиқ белгиланади.
        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            // SelectAll is queued to run after the current focus message is handled, so it takes
            // effect once entering is complete.
            BeginInvoke(new Action(SelectAll));
        }
        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Selects everything only when the click left no selection, so a selection made by
            // dragging the mouse is kept.
            if (SelectionLength == 0) SelectAll();
        }
        protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == System.Windows.Forms.Keys.A)
            {
                SelectAll();
                // SuppressKeyPress keeps the Ctrl+A key press from reaching the control after the
                // text has been selected.
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>Код бўйича рангни танлайди.</summary>
        public void SelectCode(string code)
        {
            // Accepts "RAL 5019", "5019" and similar forms. An unknown code leaves the current
            // selection unchanged.
            var rc = SpRal.Find(code);
            if (rc != null) SelectedItem = rc;
        }

        protected override void OnDrawItem(System.Windows.Forms.DrawItemEventArgs e)
        {
            e.DrawBackground();
            // The background is drawn first, so even when there is no item (index -1) the area is
            // cleared before returning.
            if (e.Index < 0) return;
            object it = Items[e.Index];
            var r = e.Bounds;
            if (it is RalColor rc)
            {
                // The swatch is inset 3 px and is 28 px wide. Text starts at X+38, leaving a gap
                // after the swatch.
                var sq = new System.Drawing.Rectangle(r.X + 3, r.Y + 3, 28, r.Height - 6);
                using (var b = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(rc.R, rc.G, rc.B)))
                    e.Graphics.FillRectangle(b, sq);
                e.Graphics.DrawRectangle(System.Drawing.Pens.Gray, sq);
                System.Windows.Forms.TextRenderer.DrawText(e.Graphics, rc.ToString(), Font,
                    new System.Drawing.Point(r.X + 38, r.Y + 2), e.ForeColor);
            }
            else
            {
                // Items that are not colours, such as the no-colour entry, are drawn at the same
                // text offset so their labels line up with colour names.
                System.Windows.Forms.TextRenderer.DrawText(e.Graphics, it.ToString(), Font,
                    new System.Drawing.Point(r.X + 38, r.Y + 2), e.ForeColor);
            }
            e.DrawFocusRectangle();
        }
    }

    /// <summary>
    /// Carries the form's result to the command. RowFrom and RowTo are used only by the row mode,
    /// are inclusive, and count row 1 as the lowest.
    /// </summary>
    public sealed class SpColorSettings
    {
        public RalColor Ral { get; set; }
        public SpColorMode Mode { get; set; }
        public int RowFrom { get; set; } = 1;
        public int RowTo { get; set; } = 1;
    }
}
