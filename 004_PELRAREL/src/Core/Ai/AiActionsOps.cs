/*
 * Carries out structured AI agent actions against a Revit model and builds the Uzbek-language
 * texts that describe them. Each action reads its parameters from an AiAction through the
 * Get/Has/Num/Int/Bool helpers and returns a success flag together with a user-facing message. The
 * actions cover reinforcing structural columns, selecting elements, posting Revit commands, and
 * setting levels either in equal steps or to exact elevations; the level edits run inside a single
 * transaction. SelectElements stores its result in _selectionAtStart, and Reinforce's "unselected"
 * target reads it back, so a selection made earlier in a plan shapes a later reinforcement step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;

namespace PelraRel.Core.Ai;

public static partial class AiActions
{
    /// <summary>
    /// Reinforces columns through ColumnRebarCommand.RunForAgent. It returns true only if that call
    /// reports at least one created item; a non-empty column list alone is not enough.
    /// </summary>
    private static bool Reinforce(UIDocument uidoc, AiAction a, List<ElementId> created, out string result)
    {
        var doc = uidoc.Document;
        // The "target" value picks the pool: "created" means ids made earlier in this run, "all"
        // means every structural column instance, and "unselected" means every column not in the
        // earlier selection. Any other value, including a missing one, falls back to the current
        // selection.
        string target = Get(a, "target");
        IEnumerable<ElementId> pool;
        if (target == "created") pool = created;
        else if (target == "all")
            pool = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType().ToElementIds();
        else if (target == "unselected")
        {
            // _selectionAtStart holds the ids stored by SelectElements; when it is null the live
            // selection is excluded instead.
            var sel = new HashSet<ElementId>(_selectionAtStart ?? uidoc.Selection.GetElementIds());
            pool = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType().ToElementIds().Where(id => !sel.Contains(id)).ToList();
        }
        else pool = uidoc.Selection.GetElementIds();

        // Pools other than "all" can hold any element, so only family instances whose category is
        // structural columns are kept.
        var columns = pool.Select(id => doc.GetElement(id))
            .OfType<FamilyInstance>()
            .Where(c => c.Category != null && c.Category.Id.Value == (long)BuiltInCategory.OST_StructuralColumns)
            .ToList();
        // The empty-pool message names the reason that matches the chosen target.
        if (columns.Count == 0)
        {
            result = target == "created" ? "янги колонналар йўқ"
                : target == "all" ? "лойиҳада конструктив колонна йўқ"
                : target == "unselected" ? "танланмаган колонна қолмади"
                : "колонна танланмаган";
            return false;
        }

        // Values that are not given are passed as nulls so the agent command
        // keeps its own defaults.
        var opt = new ColumnAgentOptions
        {
            AuDiameterMm = NumOrNull(a, "au_diameter"),
            AsDiameterMm = NumOrNull(a, "as_diameter"),
            AsCountX = Has(a, "as_count_x") ? Int(a, "as_count_x", 0) : null,
            AsCountY = Has(a, "as_count_y") ? Int(a, "as_count_y", 0) : null,
            TieDiameterMm = NumOrNull(a, "tie_diameter"),
            TieSpacingMm = NumOrNull(a, "tie_spacing_mm"),
            Coupler = Has(a, "join") ? Get(a, "join") == "coupler" : null,
            CreateSheets = Bool(a, "create_sheets")
        };
        // Without a second diameter the upper bars take the working bars' diameter.
        if (!Bool(a, "use_last") && opt.AsDiameterMm == null && opt.AuDiameterMm != null)
            opt.AsDiameterMm = opt.AuDiameterMm;

        // The command's text becomes the action's message as it is, and the created count decides
        // the success flag.
        result = ColumnRebarCommand.RunForAgent(doc, columns, opt, out int created_ct);
        return created_ct > 0;
    }

    /// <summary>
    /// Maps a category key, case-insensitively, to its Uzbek plural title. An unknown key is
    /// returned unchanged, and a null key comes back as null.
    /// </summary>
    private static string CategoryTitle(string key) => (key ?? "").ToLowerInvariant() switch
    {
        "structural_columns" => "колонналар",
        "structural_framing" => "балкалар",
        "floors" => "плиталар (перекрытие)",
        "walls" => "деворлар",
        "structural_foundations" => "фундаментлар",
        "rebar" => "арматура",
        "doors" => "эшиклар",
        "windows" => "деразалар",
        "rooms" => "хоналар",
        "grids" => "ўқлар",
        "levels" => "сатҳлар",
        "stairs" => "зинапоялар",
        _ => key
    };

    /// <summary>
    /// Selects the elements of a category (+ optional level, names and grid
    /// points). "created" restricts to the elements created earlier.
    /// </summary>
    private static bool SelectElements(UIDocument uidoc, AiAction a, List<ElementId> created, out string result)
    {
        var doc = uidoc.Document;
        // Category keys are looked up in the Categories dictionary; an unknown key ends the action
        // with an error message.
        if (!Categories.TryGetValue(Get(a, "category"), out var bic))
        {
            result = "номаълум категория «" + Get(a, "category") + "»";
            return false;
        }

        IEnumerable<Element> items;
        // With "created", only elements made earlier in this run that belong to the requested
        // category are considered.
        if (Bool(a, "created"))
            items = created.Select(id => doc.GetElement(id))
                .Where(e => e != null && e.Category != null && e.Category.Id.Value == (long)bic);
        else
            items = new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType()
                .ToElements();

        // A level name that cannot be found is reported as an error here, whereas Targets returns
        // an empty list in the same case.
        if (Has(a, "level"))
        {
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            var lvl = FindLevel(levels, Get(a, "level"));
            if (lvl == null)
            {
                result = "«" + Get(a, "level") + "» сатҳи топилмади";
                return false;
            }
            items = items.Where(e => LevelOf(e) == lvl.Id);
        }

        // Name filtering runs first and grid-point filtering second; both narrow the set by the
        // optional parameters.
        var ids = ByGridPoints(doc, ByNames(items, a), a).Select(e => e.Id).ToList();
        if (ids.Count == 0)
        {
            result = "мос элемент топилмади";
            return false;
        }
        uidoc.Selection.SetElementIds(ids);
        // The chosen ids are stored so that a later Reinforce with target "unselected" can exclude
        // exactly these columns.
        _selectionAtStart = ids;
        result = ids.Count + " та танланди";
        return true;
    }

    /// <summary>
    /// "names" is split on commas and semicolons, trimmed and compared case-insensitively. For
    /// example, "C1; c2," matches elements named "c2 " or "C1", while empty pieces are dropped.
    /// </summary>
    private static IEnumerable<Element> ByNames(IEnumerable<Element> items, AiAction a)
    {
        if (!Has(a, "names")) return items;
        var names = new HashSet<string>(
            Get(a, "names").Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0),
            System.StringComparer.OrdinalIgnoreCase);
        return items.Where(e => e.Name != null && names.Contains(e.Name.Trim()));
    }

    /// <summary>
    /// Resolves a Revit command id through AiCommands.Find and posts it. The title shown falls back
    /// to the "command" value when no "title" is given.
    /// </summary>
    private static bool RunCommand(UIApplication app, AiAction a, out string result)
    {
        string cls = Get(a, "command_class");
        string title = Has(a, "title") ? Get(a, "title") : Get(a, "command");
        var id = AiCommands.Find(app, cls, out var reason);
        if (id == null) { result = reason; return false; }
        // PostCommand only queues the command, so the message speaks of the window that will open
        // rather than a finished result.
        app.PostCommand(id);
        result = "«" + title + "» ойнаси очилади";
        return true;
    }

    /// <summary>
    /// Spaces levels evenly by count and storey height, or switches to exact mode when
    /// "elevations_mm" is present.
    /// </summary>
    private static bool SetLevels(Document doc, AiAction a, out string result)
    {
        // Exact mode: the user typed the elevations — make the project
        // match them (reuse/create/rename/delete levels as needed).
        if (Has(a, "elevations_mm"))
            return SetExactLevels(doc, a, out result);

        // At least two levels and a positive height are required. The height arrives in
        // millimetres and is converted to Revit's internal feet.
        int n = Int(a, "levels_count", 0);
        double ft = Num(a, "height_mm", 0) / MmPerFt;
        if (n < 2 || ft <= 0) { result = "сатҳлар сони ёки баландлиги нотўғри"; return false; }
        // Levels below zero are basements and stay where they are; the
        // counting starts at the lowest level at or above zero.
        var existing = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation).ToList();
        // One millimetre expressed in feet serves as the tolerance for treating two elevations as
        // equal.
        double eps = 1.0 / MmPerFt;
        // Levels from about -1 mm upward are counted, which leaves basements untouched. The lowest
        // counted level becomes the base; for example, levels at -3000, 0 and 3000 mm give a base
        // of 0.
        var topLevels = existing.Where(l => l.Elevation > -eps).ToList();
        double baseElev = topLevels.Count > 0 ? topLevels[0].Elevation : 0;
        int moved = 0, created = 0, deleted = 0;
        var keptExtra = new List<string>();
        using (var tx = new Transaction(doc, "PelraRel AI — сатҳлар"))
        {
            tx.Start();
            // Move the levels that already exist first, then create the
            // missing ones (moving afterwards would drag them along).
            var targets = new List<KeyValuePair<Level, double>>();
            for (int i = 0; i < topLevels.Count && i < n; i++)
                targets.Add(new KeyValuePair<Level, double>(topLevels[i], baseElev + i * ft));
            // The i-th counted level is sent to base + i × height. Those that move up the most are
            // processed first, and a level within 1 mm of its target is neither moved nor counted.
            foreach (var kv in targets.OrderByDescending(x => x.Value - x.Key.Elevation))
            {
                if (System.Math.Abs(kv.Key.Elevation - kv.Value) > eps)
                {
                    kv.Key.Elevation = kv.Value;
                    moved++;
                }
            }
            var usedNames = new HashSet<string>(existing.Select(l => l.Name), System.StringComparer.OrdinalIgnoreCase);
            // New levels continue the naming of the highest existing one.
            string prefix = "Этаж ";
            int pad = 1;
            var last = topLevels.LastOrDefault();
            // The regex splits the highest counted level's name into a prefix ending in a
            // non-digit and a trailing number. For example, "Level 03" gives the prefix "Level "
            // and a pad width of 2; names without a trailing number keep the default "Этаж "
            // prefix and a width of 1.
            var match = last == null ? null : Regex.Match(last.Name ?? "", @"^(.*?\D)(\d+)\s*$");
            if (match != null && match.Success)
            {
                prefix = match.Groups[1].Value;
                pad = match.Groups[2].Value.Length;
            }
            for (int i = topLevels.Count; i < n; i++)
            {
                var lvl = Level.Create(doc, baseElev + i * ft);
                // The new number is the level's position plus one, zero-padded to the width found
                // above. With three existing levels, a width of 2 and n = 5, the new names end in
                // "04" and "05".
                string number = (i + 1).ToString(new string('0', pad), CultureInfo.InvariantCulture);
                string name = prefix + number;
                // A name already in use gets " (2)", " (3)" and so on until it is free; the check
                // ignores case.
                int k = 2;
                while (usedNames.Contains(name)) name = prefix + number + " (" + (k++) + ")";
                lvl.Name = name;
                usedNames.Add(name);
                created++;
            }
            // Levels above the requested count are deleted when asked and
            // empty; otherwise they are stacked one step up each above the top.
            double ceilingTop = baseElev + (n - 1) * ft;
            // Counted levels beyond n are deleted only when "delete_extra" is set and no
            // model-category element sits on them.
            for (int i = n; i < topLevels.Count; i++)
            {
                var extra = topLevels[i];
                // Only model elements on the level count as its contents.
                bool hasElements = new FilteredElementCollector(doc)
                    .WherePasses(new ElementLevelFilter(extra.Id))
                    .WhereElementIsNotElementType().Cast<Element>()
                    .Any(e => e.Category != null && e.Category.CategoryType == CategoryType.Model);
                if (Bool(a, "delete_extra") && !hasElements)
                {
                    doc.Delete(extra.Id);
                    deleted++;
                    continue;
                }
                // Each kept extra level goes one step above the previous one, and deleted levels
                // use no step. For example, with base 0, a height of 3000 mm and n = 3, the top
                // requested level is at 6000 mm and kept extras land at 9000 and 12000 mm.
                ceilingTop += ft;
                if (System.Math.Abs(extra.Elevation - ceilingTop) > eps)
                {
                    extra.Elevation = ceilingTop;
                    moved++;
                }
                keptExtra.Add(extra.Name);
            }
            tx.Commit();
        }
        // The summary counts moved, created and deleted levels, and lists any extra levels that
        // were kept.
        result = "силжитилди " + moved + ", яратилди " + created
            + (deleted > 0 ? ", ўчирилди " + deleted : "")
            + (keptExtra.Count > 0 ? "; ортиқча сатҳлар қолдирилди (юқорига қадам билан): " + string.Join(", ", keptExtra) : "");
        return true;
    }

    /// <summary>
    /// Makes the project levels match the given elevations (mm): existing
    /// levels are moved, missing ones are created, extra ones are deleted
    /// when asked and empty. Basements have negative elevations.
    /// </summary>
    private static bool SetExactLevels(Document doc, AiAction a, out string result)
    {
        // The list must parse, and no value may exceed one million millimetres in absolute size;
        // otherwise nothing is changed.
        if (!TryParseMmList(Get(a, "elevations_mm"), out var mmList)
            || mmList.Any(v => System.Math.Abs(v) > 1_000_000))
        {
            result = "сатҳ баландликлари нотўғри: «" + Get(a, "elevations_mm") + "»";
            return false;
        }

        double eps = 1.0 / MmPerFt; // 1 мм — бир хил баландлик сифатида
        var existing = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .OrderByDescending(l => l.Elevation).ToList();
        // pool starts with every level in the project, basements included, and ends up holding
        // those that no requested elevation matched.
        var pool = new List<Level>(existing);
        var needFt = new List<double>();

        // Duplicate elevations collapse into one. Each requested value claims the first unclaimed
        // level within 1 mm of it, and a claimed level stays as it is and is not counted as moved.
        foreach (double mm in mmList.Distinct().OrderByDescending(v => v))
        {
            double ft = mm / MmPerFt;
            var hit = pool.FirstOrDefault(l => System.Math.Abs(l.Elevation - ft) <= eps);
            if (hit != null) pool.Remove(hit);
            else needFt.Add(ft);
        }

        int moved = 0, created = 0, deleted = 0;
        var extraKept = new List<string>();
        using (var tx = new Transaction(doc, "PelraRel AI — сатҳлар"))
        {
            tx.Start();
            // Pair the levels nearest to zero first, above-ground ones before basements.
            pool = pool.OrderBy(l => l.Elevation < -eps ? 1 : 0).ThenBy(l => System.Math.Abs(l.Elevation)).ToList();
            // Unmatched levels and unmet elevations are sorted the same way, above-ground first
            // and then by distance from zero, so pairing index by index moves the nearest level to
            // the nearest need.
            needFt = needFt.OrderBy(v => v < -eps ? 1 : 0).ThenBy(v => System.Math.Abs(v)).ToList();
            // For example, with levels at 0, 3000 and 6000 and a request of "0,3000,3300", the
            // level at 6000 is paired with 3300, giving one move and no creation.
            int n = System.Math.Min(pool.Count, needFt.Count);
            for (int i = 0; i < n; i++) { pool[i].Elevation = needFt[i]; moved++; }
            var used = new HashSet<string>(existing.Select(l => l.Name), System.StringComparer.OrdinalIgnoreCase);
            // Numbering for new levels continues from the counts of existing above-ground and
            // basement levels, matched ones included.
            int above = existing.Count(l => l.Elevation > -eps), under = existing.Count(l => l.Elevation <= -eps);
            for (int i = n; i < needFt.Count; i++)
            {
                var lvl = Level.Create(doc, needFt[i]);
                // New basements are named "Подвал k" and new above-ground levels "Этаж k", with "
                // (k)" appended when the name is already taken.
                string name = needFt[i] < -eps ? "Подвал " + (++under) : "Этаж " + (++above);
                string candidate = name; int k = 2;
                while (used.Contains(candidate)) candidate = name + " (" + (k++) + ")";
                lvl.Name = candidate; used.Add(candidate);
                created++;
            }
            // Unpaired leftover levels are deleted only when asked and when they hold no model
            // elements; otherwise they stay at their current elevation and are listed.
            for (int i = n; i < pool.Count; i++)
            {
                var extra = pool[i];
                bool hasElements = new FilteredElementCollector(doc)
                    .WherePasses(new ElementLevelFilter(extra.Id))
                    .WhereElementIsNotElementType().Cast<Element>()
                    .Any(e => e.Category != null && e.Category.CategoryType == CategoryType.Model);
                if (Bool(a, "delete_extra") && !hasElements) { doc.Delete(extra.Id); deleted++; }
                else extraKept.Add(extra.Name);
            }
            tx.Commit();
        }
        result = "силжитилди " + moved + ", яратилди " + created
            + (deleted > 0 ? ", ўчирилди " + deleted : "")
            + (extraKept.Count > 0 ? "; ортиқча сатҳлар ўз жойида қолди: " + string.Join(", ", extraKept) : "");
        return true;
    }

    /// <summary>
    /// Maps an operation key to its Uzbek title; an unknown key is returned unchanged.
    /// </summary>
    private static string OperationTitle(string op) => op switch
    {
        "move" => "Кўчириш",
        "copy" => "Нусхалаш",
        "rotate" => "Буриш",
        "mirror" => "Кўзгу",
        "array" => "Массив",
        "delete" => "Ўчириш",
        "pin" => "Маҳкамлаш (pin)",
        "unpin" => "Маҳкамни ечиш",
        _ => op
    };

    /// <summary>
    /// Describes the target in Uzbek: newly created elements, a category with its optional names,
    /// level and PointsTitle text, or otherwise the selection.
    /// </summary>
    private static string TargetTitle(AiAction a)
    {
        string target = Get(a, "target");
        if (target == "created") return "янги яратилганлар";
        if (target == "category")
            return CategoryTitle(Get(a, "category")) + (Has(a, "names") ? " «" + Get(a, "names") + "»" : "") + (Has(a, "level") ? " (" + Get(a, "level") + ")" : "") + PointsTitle(a);
        return "танланганлар";
    }

    /// <summary>
    /// Collects the numeric details of an operation. Missing offsets count as 0 and are rounded to
    /// whole millimetres, so dx = 1500 alone gives "Δ 1500, 0, 0 мм". The leading ", " lets the
    /// caller append the result directly.
    /// </summary>
    private static string OperationDetails(AiAction a)
    {
        var parts = new List<string>();
        if (Has(a, "dx_mm") || Has(a, "dy_mm") || Has(a, "dz_mm"))
            parts.Add("Δ " + Num(a, "dx_mm", 0).ToString("0", CultureInfo.InvariantCulture)
                + ", " + Num(a, "dy_mm", 0).ToString("0", CultureInfo.InvariantCulture)
                + ", " + Num(a, "dz_mm", 0).ToString("0", CultureInfo.InvariantCulture) + " мм");
        if (Has(a, "count")) parts.Add(Get(a, "count") + " та");
        if (Has(a, "angle_deg")) parts.Add(Get(a, "angle_deg") + "°");
        if (Has(a, "axis")) parts.Add("ўқ " + Get(a, "axis").ToUpperInvariant());
        return parts.Count > 0 ? ", " + string.Join(", ", parts) : "";
    }

    /// <summary>
    /// Resolves the elements an operation acts on: created ids, a category with an optional level,
    /// or the current selection, each then narrowed by names and grid points.
    /// </summary>
    private static List<ElementId> Targets(UIDocument uidoc, AiAction a, List<ElementId> created)
    {
        var doc = uidoc.Document;
        string target = Get(a, "target");
        IEnumerable<Element> items;
        if (target == "created")
        {
            items = created.Select(id => doc.GetElement(id)).Where(e => e != null);
        }
        else if (target == "category")
        {
            // An unknown category yields an empty list without a message, so the caller has to
            // handle the empty case.
            if (!Categories.TryGetValue(Get(a, "category"), out var bic))
                return new List<ElementId>();
            items = new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType().ToElements();
            if (Has(a, "level"))
            {
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
                var lvl = FindLevel(levels, Get(a, "level"));
                // A level that cannot be found empties the set instead of raising an error.
                items = lvl == null ? Enumerable.Empty<Element>() : items.Where(e => LevelOf(e) == lvl.Id);
            }
        }
        else
        {
            items = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).Where(e => e != null);
        }
        // Duplicate ids are removed so that each element is handled only once.
        return ByGridPoints(doc, ByNames(items, a), a).Select(e => e.Id).Distinct().ToList();
    }
}
