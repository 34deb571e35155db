using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel._04_Boshlangich_elementlar.DwgModel;
using PelraRel.Core.Ai;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel._09_Arxitektura.DwgArModel
{
    /// <summary>
    /// АР альбомидан (DWG/DXF) бутун бино: сатҳлар ва планлар, ўқлар, ҳар қаватнинг деворлари ва колонналари,
    /// перекрытиелар ва том плитаси, чизмадаги жадваллар (альбом). Аввалги юклашнинг элементлари олдин ўчирилади.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class DwgArModelCommand : IExternalCommand
    {
        const double Ft = 304.8;

        static string Title => Lang.Pick("PelraRel — DWG'дан АР модел", "PelraRel — АР модель из DWG");

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            var uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null) return Result.Cancelled;
            try
            {
                var file = DwgTextSource.Ask();
                if (file == null) return Result.Cancelled;
                var dxf = DwgTextSource.Load(file, out var why);
                if (dxf == null) { LTaskDialog.Show(Title, why); return Result.Failed; }
                var b = ArDwgRecognizer.Recognize(dxf);
                ArTableReader.Read(dxf, b, "Ведомость элементов заполнения", "Спецификация элементов заполнения", "Экспликация помещений");
                ArFinishReader.Read(dxf, b);
                if (b.Floors.Count == 0) { LTaskDialog.Show(Title, ArDwgRecognizer.Summary(b)); return Result.Failed; }
                var s = DwgArSettings.Load();
                using (var f = new DwgArModelForm(b, s, Path.GetFileName(file)))
                    if (RevitOwner.Show(f) != DialogResult.OK) return Result.Cancelled;
                s.Save();
                string report;
                using (var tg = new TransactionGroup(uidoc.Document, Title))
                {
                    tg.Start();
                    report = Build(uidoc.Document, b, s, new List<ElementId>());
                    tg.Assimilate();
                }
                LTaskDialog.Show(Title, report);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }

        /// <summary>Формада танланганлар бўйича модел; ҳисобот қаторлари қайтарилади.</summary>
        internal static string Build(Document doc, ArBuilding b, DwgArSettings s, List<ElementId> created)
        {
            var res = new List<string>();
            var floors = b.Floors.OrderBy(f => f.ElevMm).ToList();
            var old = ArAlbumStore.ClearPrevious(doc, new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList());
            if (old != null) res.Add(old);
            // Энг юқори қаватнинг юқориси — бир қават баландлигида (3000 мм).
            var marks = floors.Select(f => f.ElevMm).Distinct().ToList();
            var levels = DwgFrameCommand.EnsureLevels(doc, marks.Concat(new[] { marks.Last() + 3000 }).ToList(), created, out int newLevels);
            res.Add(Lang.Pick("Сатҳлар: ", "Уровни: ") + marks.Count + " (" + Lang.Pick("янги ", "новых ") + newLevels + ")");
            Level At(double mm) => levels.First(l => Math.Abs(l.Elevation * Ft - mm) < 5);
            if (s.Grids && b.Grids.Count > 0)
                res.Add(DwgModelCommand.CreateGrids(doc, b.Grids.Select(g => new RecognizedGrid { A = g.A, B = g.B, Name = g.Name }).ToList(), created));
            foreach (var f in floors)
            {
                var lower = At(f.ElevMm);
                var upper = levels.FirstOrDefault(l => l.Elevation > lower.Elevation + 1e-6);
                var parts = new List<string>();
                if (!f.IsRoof && s.Walls && f.Walls.Count > 0)
                    parts.Add(DwgModelCommand.CreateWalls(doc, f.Walls.Select(w => new RecognizedWall
                        { A = w.A, B = w.B, ThicknessMm = w.Thick, Layer = w.Layer }).ToList(), lower, upper, 3000, false, created));
                if (!f.IsRoof && s.Columns && f.Columns.Count > 0)
                    parts.Add(DwgModelCommand.CreateColumns(doc, f.Columns.Select(c => new RecognizedColumn
                        { Center = c.C, WidthMm = c.Bx, DepthMm = c.By }).ToList(), lower, upper, 3000, created));
                if ((f.IsRoof ? s.Roof : s.Floors) && f.Outline.Count >= 3)
                    parts.Add(Lang.Pick("плита: ", "плита: ") + AiActions.DwgPlaceSlab(doc, f.Outline, s.SlabMm, false, lower, created));
                res.Add(f.Title + " (" + lower.Name + "): " + string.Join(", ", parts));
            }
            if (s.Album && b.Tables.Count > 0)
            {
                var notes = new List<string>();
                using (var t = new Transaction(doc, "PelraRel — АР жадваллари"))
                {
                    t.Start();
                    for (int i = 0; i < b.Tables.Count; i++)
                        created.Add(DwgTableSchedule.Write(doc, "PelraRel — " + b.Tables[i].Title, b.Tables[i].Title,
                            b.Tables[i].Headers, b.Tables[i].Rows, notes, i).Id);
                    t.Commit();
                }
                res.Add(Lang.Pick("Жадваллар: ", "Спецификации: ") + string.Join(", ", b.Tables.Select(x => x.Title))
                        + (notes.Count > 0 ? " (" + string.Join("; ", notes) + ")" : ""));
            }
            ArAlbumStore.Save(doc, created);
            return string.Join("\n", res);
        }
    }
}
