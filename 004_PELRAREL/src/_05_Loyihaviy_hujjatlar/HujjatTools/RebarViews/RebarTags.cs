/*
 * Tags rebar in Revit views and asks the user which tag type to use. TagOptions.Ask fills a combo
 * box from RebarTagService.TagTypes and returns the chosen tag type id and leader setting, which
 * the caller then passes to TagView. TagView first gathers the elements already tagged in the
 * view. It then gives each remaining rebar in the view (optionally only rebar on given hosts) one
 * IndependentTag at a computed anchor point and returns how many tags were created.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.Zonalar;
using PelraRel.Core;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.RebarViews;

internal static class RebarTagService
{
    /// <summary>Лойиҳадаги арматура маркаси турлари (оила, кейин тур номи бўйича).</summary>
    public static List<FamilySymbol> TagTypes(Document doc)
    {
        // Ask fills its combo box in this same family-then-type order, so an index into this list
        // is also the matching combo box index.
        return new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_RebarTags)
            .Cast<FamilySymbol>()
            .OrderBy(s => s.FamilyName).ThenBy(s => s.Name).ToList();
    }

    public static bool CanTag(Autodesk.Revit.DB.View v)
    {
        // Null views and templates never qualify, 3D views qualify only when locked, and any view
        // type not listed in the switch falls through to false.
        if (v == null || v.IsTemplate)
        {
            return false;
        }

        switch (v.ViewType)
        {
            case ViewType.FloorPlan:
            case ViewType.CeilingPlan:
            case ViewType.Elevation:
            case ViewType.EngineeringPlan:
            case ViewType.Section:
            case ViewType.Detail:
                return true;
            case ViewType.ThreeD:
                return v is View3D v3 && v3.IsLocked;
        }

        return false;
    }

    /// <summary>Кўринишдаги ҳали маркаланмаган арматураларга марка қўяди.
    /// <paramref name="onlyHosts"/> берилган бўлса — фақат шу хостлардаги арматураларга.</summary>
    public static int TagView(Document doc, Autodesk.Revit.DB.View view, ElementId tagTypeId, bool leader,
        ICollection<ElementId> onlyHosts = null)
    {
        if (!CanTag(view))
        {
            return 0;
        }

        // Ids of elements that already have a tag in this view. A tag whose ids can't be read is
        // skipped by the empty catch. Rebar found here is passed over, so running the method again
        // adds no duplicate tags.
        var tagged = new HashSet<ElementId>();
        foreach (var t in new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
        {
            try
            {
                foreach (var id in t.GetTaggedLocalElementIds())
                {
                    tagged.Add(id);
                }
            }
            catch
            {
            }
        }

        // The scale is clamped to at least 1, so the leader offset can never be zero or negative.
        var scale = System.Math.Max(1, view.Scale);
        var up = view.UpDirection;
        var right = view.RightDirection;
        // Converts 6 mm on paper to Revit's internal feet and multiplies by the view scale, so the
        // tag head sits the same printed distance away at any scale; at 1:100 this gives 6 / 304.8
        // * 100 ≈ 1.97 ft in the model.
        var shift = (6.0 / 304.8) * scale;
        var count = 0;
        foreach (var r in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Rebar)).Cast<Rebar>())
        {
            if (tagged.Contains(r.Id))
            {
                continue;
            }

            if (onlyHosts != null)
            {
                // If the host id can't be read it stays InvalidElementId, so the rebar is skipped
                // unless onlyHosts contains that id.
                var hid = ElementId.InvalidElementId;
                try { hid = r.GetHostId(); } catch { }
                if (!onlyHosts.Contains(hid))
                {
                    continue;
                }
            }

            var pt = AnchorPoint(r);
            // Rebar with no usable anchor point gets no tag.
            if (pt == null)
            {
                continue;
            }

            // With a leader, the tag head is moved by shift up and to the right in view directions
            // so that the leader is visible; without a leader, the head sits on the anchor point
            // itself.
            var head = leader ? pt + up * shift + right * shift : pt;
            try
            {
                // A failed creation is swallowed for that bar only, so the rest of the view is
                // still tagged; only non-null results add to the returned count.
                var tag = IndependentTag.Create(doc, tagTypeId, view.Id, TaggableReference(r), leader, TagOrientation.Horizontal, head);
                if (tag != null)
                {
                    count++;
                }
            }
            catch
            {
            }
        }

        return count;
    }

    /// <summary>Тўпламнинг ўртадаги стерженига ҳавола; бўлмаса — биринчи мавжуд стерженга,
    /// у ҳам бўлмаса — арматуранинг ўзига.</summary>
    private static Reference TaggableReference(Rebar r)
    {
        try
        {
            var subs = r.GetSubelements();
            if (subs != null && subs.Count > 0)
            {
                // Takes the subelement at index Count / 2, e.g. index 2 for both 5 and 4 bars. If
                // that subelement has no reference, the loop takes the first subelement that does.
                var refMid = subs[subs.Count / 2]?.GetReference();
                if (refMid != null)
                {
                    return refMid;
                }

                foreach (var sub in subs)
                {
                    var refSub = sub?.GetReference();
                    if (refSub != null)
                    {
                        return refSub;
                    }
                }
            }
        }
        catch
        {
        }

        // Reached when there are no subelements, none gives a reference, or reading them threw.
        return new Reference(r);
    }

    /// <summary>Ўртадаги стерженнинг энг узун марказий чизиғи ўртаси; бўлмаса — габарит маркази.</summary>
    private static XYZ AnchorPoint(Rebar r)
    {
        var barZ = 0;
        try
        {
            // Uses the middle bar position, e.g. 7 positions give position 3; if the count can't
            // be read, position 0 is used.
            barZ = System.Math.Max(0, r.NumberOfBarPositions / 2);
        }
        catch
        {
        }

        try
        {
            Curve best = null;
            // Of the centerline curves at that position, the longest one wins, so the anchor lands
            // on the longest leg rather than a short segment.
            foreach (var c in r.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, barZ))
            {
                if (best == null || c.Length > best.Length)
                {
                    best = c;
                }
            }

            if (best != null)
            {
                // The curve goes through LiraZoneRevit.AtPosition with the same position index and
                // is evaluated at normalized parameter 0.5, which is its midpoint.
                return LiraZoneRevit.AtPosition(r, best, barZ).Evaluate(0.5, true);
            }
        }
        catch
        {
        }

        try
        {
            // Falls back to the centre of the model bounding box (no view is passed); if this also
            // fails, the method returns null.
            var bb = r.get_BoundingBox(null);
            if (bb != null)
            {
                return (bb.Min + bb.Max) / 2.0;
            }
        }
        catch
        {
        }

        return null;
    }
}

/// <summary>
/// Holds the dialog's answer: the chosen tag type id and whether tags get a leader. The two static
/// fields keep the last accepted choice so later calls to Ask start from it.
/// </summary>
internal sealed class TagOptions
{
    public ElementId TagTypeId;
    private static ElementId _lastType;
    private static bool _lastLeader = true;

    public static TagOptions Ask(Document doc, string title, System.Windows.Forms.Control extra = null,
        System.Func<bool> readExtra = null)
    {
        var types = RebarTagService.TagTypes(doc);
        // With no rebar tag types loaded, the user is told to load a family and null is returned,
        // which callers must treat as "do nothing".
        if (types.Count == 0)
        {
            LTaskDialog.Show(title, Lang.Pick(
                "Лойиҳада арматура маркаси (Rebar Tag) оиласи юкланмаган. Уни «Вставка → Загрузить семейство» орқали юкланг.",
                "В проекте нет семейства марки арматуры (Rebar Tag). Загрузите его через «Вставка → Загрузить семейство»."));
            return null;
        }

        using var form = new PelrarelForm();
        var panel = UiKit.SetupForm(form, title, 460);
        var grid = UiKit.Group(panel, Lang.Pick("Марка", "Марка"), 2, 440);
        var combo = new ComboBox { Width = 380, DropDownWidth = 460, DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var t in types)
        {
            combo.Items.Add(new SymItem(t));
        }

        // Reselects the previously accepted type if it still exists in the project; a -1 result
        // here leads to the family-name search below.
        var prev = _lastType == null ? -1 : types.FindIndex(s => s.Id == _lastType);
        if (prev < 0)
        {
            // Олдинги танлов бўлмаса — кўп стерженли бўлмаган, стержен маркаси оиласини танлаймиз.
            prev = types.FindIndex(s => (s.FamilyName ?? "").IndexOf("Несколь", System.StringComparison.OrdinalIgnoreCase) < 0
                && (s.FamilyName ?? "").IndexOf("Multi", System.StringComparison.OrdinalIgnoreCase) < 0
                && ((s.FamilyName ?? "").IndexOf("Стерж", System.StringComparison.OrdinalIgnoreCase) >= 0
                || (s.FamilyName ?? "").IndexOf("Rebar", System.StringComparison.OrdinalIgnoreCase) >= 0));
        }

        // If neither the previous type nor a matching family is found, the first type is selected.
        combo.SelectedIndex = prev >= 0 ? prev : 0;
        grid.Controls.Add(UiKit.Lbl(Lang.Pick("Марка тури:", "Тип марки:")));
        grid.Controls.Add(combo);
        var leader = UiKit.Chk(Lang.Pick("Выноска билан", "С выноской"), _lastLeader);
        grid.Controls.Add(leader);
        grid.Controls.Add(new System.Windows.Forms.Label());
        if (extra != null)
        {
            panel.Controls.Add(extra);
        }

        panel.Controls.Add(UiKit.Hint(Lang.Pick("Ҳар бир арматура наборига битта марка қўйилади. Аввал маркаланганлари ўтказиб юборилади.", "На каждый набор арматуры ставится одна марка. Уже замаркированные пропускаются."), 440));
        TagOptions result = null;
        UiKit.Buttons(form, panel, Lang.Pick("Бажариш", "Выполнить"), () =>
        {
            // When readExtra is given and returns false, no result is built and the remembered
            // choices stay as they were.
            if (readExtra != null && !readExtra())
            {
                return false;
            }

            result = new TagOptions { TagTypeId = ((SymItem)combo.SelectedItem).Id, Leader = leader.Checked };
            _lastType = result.TagTypeId;
            _lastLeader = result.Leader;
            return true;
        }, 440);
        // A result is returned only when the form closes with OK; any other way of closing returns
        // null.
        return RevitOwner.Show(form) == System.Windows.Forms.DialogResult.OK ? result : null;
    }

    public bool Leader = true;

    /// <summary>
    /// Combo box item that shows "family : type" and carries the symbol id read back on accept.
    /// </summary>
    private sealed class SymItem
    {
        public SymItem(FamilySymbol s)
        {
            Id = s.Id;
            Text = s.FamilyName + " : " + s.Name;
        }

        public ElementId Id { get; }
        public string Text { get; }
        public override string ToString() => Text;
    }
}
