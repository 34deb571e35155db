using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core.Ai;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna
{
    public partial class ColumnDocumentationService
    {
        // ---------- изоҳлар ҳисоботи ----------

        private void AddAnnotationDiagnostic(string what, Exception ex)
        {
            if (string.IsNullOrWhiteSpace(what)) return;
            // The set drops repeats, so one failure met on every bar is reported once.
            _annotationDiagnostics.Add(ex == null ? what : what + ": " + ex.Message);
        }

        private void ShowAnnotationDiagnostics()
        {
            // While AI actions run no dialog is shown, as in ChooseSchedule.
            if (_annotationDiagnostics.Count == 0 || AiActions.Running) return;
            LTaskDialog.Show("PelraRel",
                Lang.Pick("Баъзи ёзувлар ва размерлар қўйилмади:", "Часть надписей и размеров не создана:") + "\n"
                + string.Join("\n", _annotationDiagnostics.Take(20)));
        }

        // ---------- жадваллар ----------

        private List<ViewSchedule> GetAllSchedules()
        {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(x => !x.IsTemplate && !x.IsTitleblockRevisionSchedule)
                .OrderBy(x => x.Name)
                .ToList();
        }

        private ElementId AskUserForSchedule(string title, string message, List<ViewSchedule> schedules)
        {
            if (schedules == null || schedules.Count == 0 || AiActions.Running) return ElementId.InvalidElementId;
            using (ColumnScheduleSelectionForm form = new ColumnScheduleSelectionForm(title, message, schedules))
            {
                return RevitOwner.Show(form) == System.Windows.Forms.DialogResult.OK
                    ? form.SelectedScheduleId
                    : ElementId.InvalidElementId;
            }
        }

        private static string ScheduleChoicesPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "ColumnScheduleChoices.xml");

        private static ScheduleChoices LoadScheduleChoices()
        {
            try
            {
                if (File.Exists(ScheduleChoicesPath))
                {
                    using (FileStream stream = File.OpenRead(ScheduleChoicesPath))
                        return new XmlSerializer(typeof(ScheduleChoices)).Deserialize(stream) as ScheduleChoices ?? new ScheduleChoices();
                }
            }
            catch { }
            return new ScheduleChoices();
        }

        /// <summary>
        /// The schedule the user picked earlier under this key, found again by its name; InvalidElementId
        /// when nothing was picked or the project has no schedule of that name.
        /// </summary>
        private ElementId RememberedSchedule(string key, List<ViewSchedule> schedules)
        {
            ScheduleChoices choices = LoadScheduleChoices();
            string name = key == "Rebar" ? choices.Rebar : key == "Concrete" ? choices.Concrete : key == "Element" ? choices.Element : null;
            if (string.IsNullOrWhiteSpace(name) || schedules == null) return ElementId.InvalidElementId;
            return schedules.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))?.Id
                ?? ElementId.InvalidElementId;
        }

        /// <summary>Stores the chosen schedule's name under the key and hands the id back; a cancelled choice is not stored.</summary>
        private ElementId RememberChoice(string key, ElementId scheduleId)
        {
            if (scheduleId == null || scheduleId == ElementId.InvalidElementId) return ElementId.InvalidElementId;
            string name = (_doc.GetElement(scheduleId) as ViewSchedule)?.Name;
            if (string.IsNullOrEmpty(name)) return scheduleId;

            ScheduleChoices choices = LoadScheduleChoices();
            if (key == "Rebar") choices.Rebar = name;
            else if (key == "Concrete") choices.Concrete = name;
            else if (key == "Element") choices.Element = name;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ScheduleChoicesPath));
                using (FileStream stream = File.Create(ScheduleChoicesPath))
                    new XmlSerializer(typeof(ScheduleChoices)).Serialize(stream, choices);
            }
            catch { }
            return scheduleId;
        }

        /// <summary>
        /// A copy of the source schedule named "source — mark — suffix"; null when there is no source or
        /// it cannot be duplicated.
        /// </summary>
        private ViewSchedule PrepareScheduleForMark(ElementId sourceId, string mark, string suffix)
        {
            if (sourceId == null || sourceId == ElementId.InvalidElementId) return null;
            ViewSchedule source = _doc.GetElement(sourceId) as ViewSchedule;
            if (source == null) return null;
            try
            {
                ViewSchedule copy = _doc.GetElement(source.Duplicate(ViewDuplicateOption.Duplicate)) as ViewSchedule;
                if (copy == null) return null;
                copy.Name = GetUniqueViewName(source.Name + " — " + mark + " — " + suffix);
                return copy;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Filters the schedule to the mark: by "Марка основы" when allowed and the schedule has it,
        /// otherwise by "Марка". Returns false when the schedule has neither field.
        /// </summary>
        private bool TryApplyMarkFilter(ViewSchedule schedule, string mark, bool allowHostMark)
        {
            if (schedule == null || string.IsNullOrWhiteSpace(mark)) return false;
            try
            {
                ScheduleDefinition definition = schedule.Definition;
                ScheduleField field = (allowHostMark ? FindScheduleField(definition, BuiltInParameter.REBAR_ELEM_HOST_MARK, "Марка основы", "Host Mark") : null)
                    ?? FindScheduleField(definition, BuiltInParameter.ALL_MODEL_MARK, "Марка", "Mark");
                if (field == null) return false;

                // A filter on the same field copied from the source would hide this mark's rows, so it
                // is replaced.
                for (int i = definition.GetFilterCount() - 1; i >= 0; i--)
                {
                    if (definition.GetFilter(i).FieldId == field.FieldId) definition.RemoveFilter(i);
                }
                definition.AddFilter(new ScheduleFilter(field.FieldId, ScheduleFilterType.Equal, mark));
                return true;
            }
            catch
            {
                return false;
            }
        }

        private ScheduleField FindScheduleField(ScheduleDefinition definition, BuiltInParameter parameter, params string[] names)
        {
            ElementId parameterId = new ElementId(parameter);
            foreach (ScheduleFieldId fieldId in definition.GetFieldOrder())
            {
                ScheduleField field = definition.GetField(fieldId);
                if (field == null) continue;
                if (field.ParameterId == parameterId) return field;
                string name = GetVrsFieldText(field);
                if (names.Any(n => string.Equals(name, n, StringComparison.OrdinalIgnoreCase))) return field;
            }
            return null;
        }

        /// <summary>
        /// Adds a header row "Колонна Км-1: 3 шт. × 12,3 кг = 37,0 кг" to the schedule. Returns null when
        /// written, otherwise the reason, so the caller can place a text note instead.
        /// </summary>
        private string WriteScheduleTotalRow(ViewSchedule schedule, string mark, int count, IList<ElementId> rebarIds, string title)
        {
            if (schedule == null || count < 1) return null;
            double massKg = ComputeRebarMassKg(rebarIds);
            if (massKg <= 0) return "Жами масса ёзилмади: арматура массаси топилмади.";

            CultureInfo ru = CultureInfo.GetCultureInfo("ru-RU");
            string name = string.IsNullOrWhiteSpace(title) ? "Колонна " + mark : title;
            string text = $"{name}: {count.ToString(ru)} шт. × {massKg.ToString("0.0", ru)} кг = {Math.Round(massKg * count, 1).ToString("0.0", ru)} кг";

            TableSectionData header = schedule.GetTableData()?.GetSectionData(SectionType.Header);
            int row = header == null ? -1 : header.LastRowNumber + 1;
            if (header == null || !header.CanInsertRow(row))
                return "Жами масса ёзилмади: жадвал сарлавҳасига қатор қўшиб бўлмади.";
            header.InsertRow(row);
            header.SetCellText(row, header.FirstColumnNumber, text);
            return null;
        }

        /// <summary>
        /// Hides the diameter and total columns of a steel schedule (ВРС) that hold no number other than
        /// zero for this mark. The columns are shown first, so a diameter added since an earlier run is
        /// read again.
        /// </summary>
        private void HideZeroValueColumnsInVrs(ViewSchedule schedule)
        {
            List<ScheduleField> fields = GetVrsOptimizationFields(schedule);
            if (fields.Count == 0) return;
            try
            {
                foreach (ScheduleField field in fields) field.IsHidden = false;
                _doc.Regenerate();

                ScheduleDefinition definition = schedule.Definition;
                TableSectionData body = schedule.GetTableData().GetSectionData(SectionType.Body);
                // Every column is read before any is hidden, because hiding one shifts the columns
                // after it.
                List<VrsFieldDecision> decisions = fields
                    .Select(f => new VrsFieldDecision { Field = f, HasValue = VrsColumnHasNonZeroValue(body, GetVrsVisibleColumnIndex(definition, body, f)) })
                    .ToList();
                foreach (VrsFieldDecision decision in decisions)
                {
                    if (!decision.HasValue) decision.Field.IsHidden = true;
                }
            }
            catch { }
        }

        private double ComputeRebarMassKg(IList<ElementId> rebarIds)
        {
            if (rebarIds == null) return 0;
            double mass = 0;
            foreach (ElementId id in rebarIds.Distinct())
            {
                Rebar rebar = _doc.GetElement(id) as Rebar;
                if (rebar == null) continue;
                double d = GetRebarDiameter(rebar);
                // π·d²/4 (ft²) × total length of the set (ft) gives ft³; 0.028316846592 m³ per ft³ and
                // 7850 kg/m³ of steel. Not rounded: the callers round the figures they show.
                mass += Math.PI * d * d / 4.0 * GetRebarElementLength(rebar) * 0.028316846592 * 7850.0;
            }
            return mass;
        }

        // ---------- лист ----------

        private FamilySymbol FindRequiredTitleBlockType()
        {
            return new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .OfType<FamilySymbol>()
                .FirstOrDefault(x => string.Equals(x.Family?.Name, TitleBlockFamilyName, StringComparison.OrdinalIgnoreCase)
                                     && string.Equals(x.Name, TitleBlockTypeName, StringComparison.OrdinalIgnoreCase));
        }

        private FamilyInstance GetTitleBlockInstance(ViewSheet sheet)
        {
            if (sheet == null) return null;
            return new FilteredElementCollector(_doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .OfType<FamilyInstance>()
                .FirstOrDefault();
        }

        private void SetSheetProjectSection(ViewSheet sheet, string section)
        {
            SetTextParameter(sheet, "Раздел проекта", section);
        }

        /// <summary>
        /// The number after the highest one among the other sheets of the section, with that sheet's
        /// prefix ("КЖ-7" gives "КЖ-8"); "КЖ-1" for an empty section. A number another sheet of the
        /// project already has is skipped.
        /// </summary>
        private string GetNextSectionSheetNumber(string section, ElementId sheetId)
        {
            List<ViewSheet> others = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(x => x.Id != sheetId)
                .ToList();

            int max = 0;
            string prefix = section + "-";
            foreach (ViewSheet sheet in others)
            {
                string sheetSection = GetParameterDisplayValue(sheet.LookupParameter("Раздел проекта")).Trim();
                if (!string.Equals(sheetSection, section, StringComparison.OrdinalIgnoreCase)) continue;
                Match match = Regex.Match(sheet.SheetNumber ?? string.Empty, @"^(.*?)(\d+)$");
                int number;
                if (match.Success && int.TryParse(match.Groups[2].Value, out number) && number > max)
                {
                    max = number;
                    prefix = match.Groups[1].Value;
                }
            }

            HashSet<string> used = new HashSet<string>(others.Select(x => x.SheetNumber ?? string.Empty), StringComparer.OrdinalIgnoreCase);
            int next = max + 1;
            while (used.Contains(prefix + next)) next++;
            return prefix + next;
        }

        private string GetUniqueViewName(string baseName)
        {
            HashSet<string> names = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name));
            if (!names.Contains(baseName)) return baseName;
            // " (2)", " (3)" and so on until a name is free; Revit rejects a view name in use.
            for (int i = 2; ; i++)
            {
                string candidate = baseName + " (" + i + ")";
                if (!names.Contains(candidate)) return candidate;
            }
        }

        // ---------- кўринишлар ----------

        private ViewSection CreateLongitudinalSection(FamilyInstance column, ColumnGeometryResult geometry, IList<ElementId> rebarIds, string mark)
        {
            ViewFamilyType sectionType = FindSectionViewType();
            if (sectionType == null || geometry == null) return null;

            // The view reaches over the bars that stick out of the column (outlets, starters) and
            // 300 mm beyond.
            double bottom = geometry.BottomZ;
            double top = geometry.TopZ;
            foreach (ElementId rebarId in rebarIds ?? new List<ElementId>())
            {
                BoundingBoxXYZ bb = _doc.GetElement(rebarId)?.get_BoundingBox(null);
                if (bb == null) continue;
                bottom = Math.Min(bottom, bb.Min.Z);
                top = Math.Max(top, bb.Max.Z);
            }
            double margin = Mm(300);
            double zMid = (bottom + top) / 2;
            XYZ right = geometry.BasisX.Normalize();

            // Looking along the column's depth: right along its width, up along Z. The near clip is in
            // front of the column, so every bar of the cage is seen.
            Transform t = Transform.Identity;
            t.Origin = PointAtElevation(geometry, zMid);
            t.BasisX = right;
            t.BasisY = XYZ.BasisZ;
            t.BasisZ = right.CrossProduct(XYZ.BasisZ);
            BoundingBoxXYZ box = new BoundingBoxXYZ
            {
                Transform = t,
                Min = new XYZ(-geometry.Width / 2 - margin, bottom - zMid - margin, -geometry.Depth / 2 - margin),
                Max = new XYZ(geometry.Width / 2 + margin, top - zMid + margin, geometry.Depth / 2 + margin)
            };
            ViewSection view = ViewSection.CreateSection(_doc, sectionType.Id, box);
            SetupSectionView(view, GetUniqueViewName(mark + " — бўйлама кесим"), 25);
            return view;
        }

        private ViewSection CreateCrossSection(FamilyInstance column, ColumnGeometryResult geometry, string mark)
        {
            ViewFamilyType sectionType = FindSectionViewType();
            if (sectionType == null || geometry == null) return null;

            XYZ right = geometry.BasisX.Normalize();
            XYZ up = geometry.BasisY.Normalize();
            double margin = Mm(150);

            // Cut at mid-height, where the cross-section dimensions are measured, looking down 400 mm
            // so the view takes in a tie below the cut.
            Transform t = Transform.Identity;
            t.Origin = PointAtElevation(geometry, (geometry.BottomZ + geometry.TopZ) / 2);
            t.BasisX = right;
            t.BasisY = up;
            t.BasisZ = right.CrossProduct(up);
            BoundingBoxXYZ box = new BoundingBoxXYZ
            {
                Transform = t,
                Min = new XYZ(-geometry.Width / 2 - margin, -geometry.Depth / 2 - margin, -Mm(400)),
                Max = new XYZ(geometry.Width / 2 + margin, geometry.Depth / 2 + margin, 0)
            };
            ViewSection view = ViewSection.CreateSection(_doc, sectionType.Id, box);
            SetupSectionView(view, GetUniqueViewName(mark + " — кесим 1-1"), 20);
            return view;
        }

        private ViewFamilyType FindSectionViewType()
        {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(x => x.ViewFamily == ViewFamily.Section);
        }

        private static void SetupSectionView(View view, string name, int scale)
        {
            view.Name = name;
            view.Scale = scale;
            view.DetailLevel = ViewDetailLevel.Fine;
            try { view.CropBoxActive = true; view.CropBoxVisible = false; } catch { }
        }

        private bool ApplyExactViewTemplate(View view, string templateName)
        {
            return TryApplyTemplate(view, new[] { templateName }, null, null);
        }

        // ---------- ёзувлар учун геометрия ----------

        private ReferencePlane CreateReferencePlaneInView(View view, XYZ start, XYZ end)
        {
            try
            {
                // Cut along the view direction, the plane shows in the view as the line start–end.
                return _doc.Create.NewReferencePlane(start, end, view.ViewDirection, view);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The bar as the tag references it; null when the bar is not in the view.</summary>
        private Reference GetTaggableRebarReference(Rebar rebar, View view)
        {
            if (rebar == null || view == null) return null;
            try
            {
                bool inView = new FilteredElementCollector(_doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_Rebar)
                    .ToElementIds()
                    .Contains(rebar.Id);
                return inView && !view.IsElementHidden(rebar.Id) ? new Reference(rebar) : null;
            }
            catch
            {
                return null;
            }
        }

        private Reference FindPlanarFaceReference(Element element, XYZ normal)
        {
            return FindPlanarFaceReferenceInfo(element, normal)?.Face?.Reference;
        }

        /// <summary>
        /// The planar face of the element that faces the given way most nearly (within about 25°) and,
        /// among equal ones, lies furthest that way; with the transform of the family symbol it was
        /// found in. Null when no face qualifies.
        /// </summary>
        private FaceReferenceInfo FindPlanarFaceReferenceInfo(Element element, XYZ normal)
        {
            if (element == null || normal == null) return null;
            XYZ direction = normal.Normalize();
            FaceReferenceInfo best = null;
            double bestReach = double.MinValue;
            Options options = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };
            try
            {
                CollectPlanarFaces(element.get_Geometry(options), null, direction, ref best, ref bestReach);
            }
            catch { }
            return best;
        }

        private void CollectPlanarFaces(GeometryElement geometry, Transform transform, XYZ direction, ref FaceReferenceInfo best, ref double bestReach)
        {
            if (geometry == null) return;
            foreach (GeometryObject obj in geometry)
            {
                if (obj is GeometryInstance instance)
                {
                    // Symbol geometry keeps references that dimensions accept; its faces are in the
                    // symbol's coordinates, so the instance transform goes with them.
                    Transform inner = transform == null ? instance.Transform : transform.Multiply(instance.Transform);
                    CollectPlanarFaces(instance.GetSymbolGeometry(), inner, direction, ref best, ref bestReach);
                    continue;
                }
                if (!(obj is Solid solid)) continue;
                foreach (Face face in solid.Faces)
                {
                    PlanarFace planar = face as PlanarFace;
                    if (planar == null || planar.Reference == null) continue;
                    XYZ faceNormal = transform != null ? transform.OfVector(planar.FaceNormal) : planar.FaceNormal;
                    XYZ origin = transform != null ? transform.OfPoint(planar.Origin) : planar.Origin;
                    double dot = faceNormal.Normalize().DotProduct(direction);
                    if (dot < 0.9) continue;
                    double reach = origin.DotProduct(direction);
                    if (best == null || dot > best.Dot + 1e-6 || (Math.Abs(dot - best.Dot) <= 1e-6 && reach > bestReach))
                    {
                        best = new FaceReferenceInfo { Face = planar, Transform = transform, Dot = dot };
                        bestReach = reach;
                    }
                }
            }
        }

        /// <summary>The mean of the corners of the face's outer loop, in the face's own coordinates.</summary>
        private XYZ GetFaceCenter(PlanarFace face)
        {
            XYZ sum = XYZ.Zero;
            int count = 0;
            foreach (EdgeArray loop in face.EdgeLoops)
            {
                foreach (Edge edge in loop)
                {
                    sum += edge.AsCurve().GetEndPoint(0);
                    count++;
                }
                break;
            }
            return count > 0 ? sum / count : face.Origin;
        }

        // ---------- мавжуд ҳужжатларни янгилаш ----------

        /// <summary>
        /// After the bars of an already documented column are made again: tags the new bars in the
        /// column's views and reads the steel schedule's columns again. The schedules themselves follow
        /// the bars through their mark filter. Returns a note, or an empty string when the mark has no
        /// views or schedules yet.
        /// </summary>
        public string RefreshGeneratedDocumentation(string mark, IList<ElementId> rebarIds)
        {
            if (string.IsNullOrWhiteSpace(mark)) return string.Empty;
            string prefix = mark + " — ";
            List<ViewSection> views = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSection))
                .Cast<ViewSection>()
                .Where(x => !x.IsTemplate && (x.Name ?? string.Empty).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
            List<ViewSchedule> vrsSchedules = GetAllSchedules()
                .Where(x => ContainsIgnoreCase(x.Name, "— " + mark + " — ВРС"))
                .ToList();
            if (views.Count == 0 && vrsSchedules.Count == 0) return string.Empty;

            _annotationDiagnostics.Clear();
            foreach (ViewSection view in views)
            {
                bool longitudinal = ContainsIgnoreCase(view.Name, "бўйлама");
                TryCreateRebarTags(view, null, rebarIds, longitudinal);
            }
            foreach (ViewSchedule schedule in vrsSchedules) HideZeroValueColumnsInVrs(schedule);
            ShowAnnotationDiagnostics();

            return Lang.Pick("Мавжуд ҳужжатлар янгиланди: ", "Существующие документы обновлены: ")
                + views.Count + Lang.Pick(" кўриниш, ", " вид(ов), ") + vrsSchedules.Count + Lang.Pick(" ВРС жадвали.", " ВРС.");
        }
    }
}
