/*
 * Drives AutoCAD through late-bound COM to resize dimension text in a list of DWG files. Fix
 * starts AutoCAD by ProgID and opens each existing file. It passes each file to FixDocument and
 * saves only when at least one height changed. Problems become warning strings, not thrown
 * exceptions. FixDocument reads the paper-space viewport scales first, then sets model-space and
 * paper-space dimension heights through DwgTextJoiner.SetDimTextHeight. The message filter is
 * registered before AutoCAD starts and disposed only after the COM objects are released.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace PelraRel;

// Apply dimension text size (dynamic, no AutoCAD interop reference needed).
internal static class DwgDimTextFixer
{
    public static void Fix(IList<string> files, double paperMm, List<string> warnings, Action<string>? progress = null)
    {
        // A null or empty list, or a non-positive paper size, returns before AutoCAD is started
        // and adds no warning.
        if (files == null || files.Count == 0 || paperMm <= 0) return;

        var guard = AcadMessageFilter.Register();
        object? app = null;
        dynamic? acad = null, docs = null;
        try
        {
            var t = Type.GetTypeFromProgID("AutoCAD.Application");
            if (t == null) { warnings?.Add("Размер матни ўзгартирилмади: AutoCAD топилмади (DWG'лар Revit ҳолатида қолди)."); return; }
            app = Activator.CreateInstance(t);
            acad = app;
            try { acad.Visible = true; } catch { }
            // Waits a fixed 1.2 seconds after launch before the Documents collection is read.
            System.Threading.Thread.Sleep(1200);
            docs = acad.Documents;

            foreach (var file in files)
            {
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) continue;
                progress?.Invoke(Path.GetFileName(file));
                dynamic? doc = null;
                try
                {
                    doc = docs.Open(file, false);
                    // Suppress file dialogs and command-line prompts while the document is processed.
                    try { doc.SetVariable("FILEDIA", 0); } catch { }
                    try { doc.SetVariable("CMDDIA", 0); } catch { }
                    int failed = 0;
                    // A save happens only when FixDocument reports at least one change; failed
                    // dimensions alone never trigger a save.
                    if ((int)FixDocument(doc, paperMm, out failed) > 0) doc.Save();
                    if (failed > 0) warnings?.Add(Path.GetFileName(file) + ": " + failed + " та размер матнини ўзгартириб бўлмади.");
                }
                catch (Exception ex)
                {
                    // Only the first line of the exception message is kept in the warning.
                    warnings?.Add(Path.GetFileName(file) + ": размер матни ўзгартирилмади — " + (ex.Message ?? "").Split('\n')[0].Trim());
                }
                finally
                {
                    // Close(false) discards any edits that were not already saved on the previous
                    // line.
                    if (doc != null) { try { doc.Close(false); } catch {  } Release(doc); }
                }
            }
        }
        catch (Exception ex)
        {
            warnings?.Add("Размер матни ўзгартирилмади (AutoCAD): " + (ex.Message ?? "").Split('\n')[0].Trim());
        }
        finally
        {
            // Releases the documents collection, quits AutoCAD, then releases the application; the
            // forced collection clears the remaining COM wrappers.
            Release(docs);
            if (acad != null) { try { acad.Quit(); } catch { } }
            Release(app);
            guard.Dispose();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    // Collects viewport scales from the paper-space layouts, sets model-space
    // dimension text to paperMm x (dimension scale or the most common viewport
    // scale), and paper-space dimension text to paperMm.
    // Returns count of successful height changes; failed counts dimensions
    // whose height could not be set.
    private static int FixDocument(dynamic doc, double paperMm, out int failed)
    {
        failed = 0;
        int fixedCount = 0;
        var scales = new List<double>();
        var joinBlocks = new List<dynamic>();

        dynamic layouts = doc.Layouts;
        int nl = Convert.ToInt32(layouts.Count);
        for (int i = 0; i < nl; i++)
        {
            dynamic ent = layouts.Item(i);
            bool isModel = false;
            try { isModel = (bool)ent.ModelType; } catch { }
            if (!isModel)
            {
                dynamic pspace = ent.Block;
                joinBlocks.Add(pspace);
                int n = Convert.ToInt32(pspace.Count);
                for (int j = 0; j < n; j++)
                {
                    dynamic e = pspace.Item(j);
                    string? objName = "";
                    try { objName = (string)e.ObjectName; } catch { }
                    if (objName == "AcDbViewport")
                    {
                        // Only viewports with a scale between 1e-9 and 0.999 count, stored as the
                        // reciprocal rounded to three decimals; for example, CustomScale 0.01
                        // gives 100.
                        try { double cs = (double)e.CustomScale; if (cs > 1e-9 && cs < 0.999) scales.Add(Math.Round(1.0 / cs, 3)); } catch { }
                    }
                }
            }
        }

        // Picks the most frequent scale, so [50, 100, 100] gives 100; on a tie the first-seen
        // value wins because OrderByDescending is stable. With no scales, 1.0 is used.
        double ps = scales.Count > 0 ? scales.GroupBy(s => s).OrderByDescending(g => g.Count()).First().Key : 1.0;

        dynamic ms = doc.ModelSpace;
        int mn = Convert.ToInt32(ms.Count);
        for (int i = 0; i < mn; i++)
        {
            dynamic en = ms.Item(i);
            if (!IsDim(en)) continue;
            double factor = 1.0;
            try { factor = (double)en.ScaleFactor; } catch { }
            // The dimension's own ScaleFactor is used when it is above 1.0001; otherwise the
            // common viewport scale applies. For example, paperMm 2.5 with ps 100 gives a height
            // of 250.
            double scale = factor > 1.0001 ? factor : ps;
            // The linear factor is corrected before the height is set, whether or not setting the
            // height succeeds.
            FixLinearFactor(en);
            if (DwgTextJoiner.SetDimTextHeight(en, paperMm * scale))
                fixedCount++;
            else
                failed++;
        }

        // Paper-space dimensions receive paperMm unscaled, since they are drawn at sheet size.
        foreach (var space in joinBlocks)
        {
            int n1 = Convert.ToInt32(space.Count);
            for (int i2 = 0; i2 < n1; i2++)
            {
                dynamic e1 = space.Item(i2);
                if (!IsDim(e1)) continue;
                if (DwgTextJoiner.SetDimTextHeight(e1, paperMm))
                    fixedCount++;
                else
                    failed++;
            }
        }
        return fixedCount;
    }

    private static void FixLinearFactor(dynamic e)
    {
        try
        {
            // Only a factor within 0.01 of 304.8 is changed; any other value, or a read error,
            // leaves the dimension untouched.
            if (Math.Abs((double)e.LinearScaleFactor - 304.8) < 0.01) // feet-to-mm factor -> reset to 1
                e.LinearScaleFactor = 1.0;
        }
        catch { }
    }

    private static bool IsDim(dynamic e)
    {
        try
        {
            string? name = (string)e.ObjectName;
            // Uses a case-insensitive substring match, so any ObjectName containing "Dimension"
            // qualifies. A failed read counts as not a dimension.
            return name != null && name.IndexOf("Dimension", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch { return false; }
    }

    private static void Release(object? o)
    {
        // Null and non-COM objects are skipped, and errors during release are swallowed.
        try { if (o != null && Marshal.IsComObject(o)) Marshal.FinalReleaseComObject(o); }
        catch { }
    }
}
