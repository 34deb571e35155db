/*
 * Finds rebar whose type parameter is missing or unassigned, and lets a caller assign a key from a
 * rebar key schedule. Audit scans standalone Rebar first, then the RebarInSystem members of area
 * and then path reinforcement. All three passes share one set of ids, so a bar that has already
 * been reported is not listed again. Each finding becomes a RebarAuditItem that carries its host
 * id, host mark and diameter text. GetKeyOptions lists the key rows of the schedule chosen by
 * FindKeySchedule. ApplyKey points a rebar's key parameter at the matching row. Parameter.Set
 * modifies the document, so ApplyKey needs an open Revit transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Audit
{
    public class RebarTypeAuditService
    {
        /// <summary>
        /// Looked up on every rebar. It is also the fallback key parameter name in ApplyKey and the
        /// second match rule in FindKeySchedule.
        /// </summary>
        private const string RebarTypeParameterName = "Тип арматуры";

        /// <summary>
        /// FindKeySchedule compares this name with schedule names, ignoring case, and tries it
        /// before any other rule.
        /// </summary>
        private const string KeyScheduleName =
            "Спецификация ключей арматуры_Типы";

        /// <summary>
        /// Read from each key-schedule row. A row whose value equals this name itself is skipped by
        /// GetKeyOptions.
        /// </summary>
        private const string KeyNameParameterName =
            "Ключевое имя";

        /// <summary>
        /// GetKeyOptions lists a row only when this parameter is present and non-blank.
        /// </summary>
        private const string KomplektParameterName =
            "ADSK_Комплект";

        /// <summary>
        /// The return list is in scan order: standalone bars first, then area-system bars, then
        /// path-system bars. No sorting is applied.
        /// </summary>
        public List<RebarAuditItem> Audit(
            Document doc)
        {
            List<RebarAuditItem>
                result =
                new List<RebarAuditItem>();

            // Filled only when an item is added. An assigned bar that is reached twice is simply
            // checked again and skipped again.
            HashSet<ElementId>
                addedRebarIds =
                new HashSet<ElementId>();

            FilteredElementCollector
                collector =
                new FilteredElementCollector(doc);

            List<Element> elements =
                collector
                .OfCategory(
                    BuiltInCategory
                    .OST_Rebar)
                .WhereElementIsNotElementType()
                .ToElements()
                .ToList();

            foreach (
                Element element
                in elements)
            {
                Rebar rebar =
                    element as Rebar;

                // Anything in the rebar category that is not a Rebar is skipped here.
                if (rebar == null)
                    continue;

                AddRebarIfNeeded(
                    doc,
                    rebar,
                    result,
                    addedRebarIds);
            }

            FilteredElementCollector
                areaCollector =
                new FilteredElementCollector(doc);

            List<Element> areaReinforcements =
                areaCollector
                .OfClass(
                    typeof(
                        AreaReinforcement))
                .WhereElementIsNotElementType()
                .ToElements()
                .ToList();

            foreach (
                Element element
                in areaReinforcements)
            {
                AreaReinforcement
                    areaReinforcement =
                    element as AreaReinforcement;

                if (areaReinforcement == null)
                    continue;

                // The system's own id list is passed in. AddSystemRebars falls back to dependent
                // elements when that list is empty.
                AddSystemRebars(
                    doc,
                    areaReinforcement,
                    areaReinforcement.GetRebarInSystemIds(),
                    result,
                    addedRebarIds);
            }
            FilteredElementCollector
                pathCollector =
                new FilteredElementCollector(doc);

            List<Element> pathReinforcements =
                pathCollector
                .OfClass(
                    typeof(
                        PathReinforcement))
                .WhereElementIsNotElementType()
                .ToElements()
                .ToList();

            foreach (
                Element element
                in pathReinforcements)
            {
                PathReinforcement
                    pathReinforcement =
                    element as PathReinforcement;

                if (pathReinforcement == null)
                    continue;

                AddSystemRebars(
                    doc,
                    pathReinforcement,
                    pathReinforcement.GetRebarInSystemIds(),
                    result,
                    addedRebarIds);
            }

            return result;
        }

        /// <summary>
        /// Reports a bar in two cases: the parameter does not exist, or it exists but holds no
        /// value, blank text or the "(нет)" placeholder. For example, a value of "A500" returns
        /// early, while a missing parameter produces an item with MissingParameter set to true.
        /// </summary>
        private void AddRebarIfNeeded(
            Document doc,
            Rebar rebar,
            List<RebarAuditItem> result,
            HashSet<ElementId> addedIds)
        {
            if (rebar == null)
                return;

            if (addedIds.Contains(
                rebar.Id))
            {
                return;
            }

            // Checked on its own because GetParameterValue returns null both for a missing
            // parameter and for an empty one, and the item has to tell these two cases apart.
            bool missingParameter =
                rebar.LookupParameter(
                    RebarTypeParameterName)
                == null;

            string rebarType =
                GetParameterValue(
                    rebar,
                    RebarTypeParameterName);

            if (!missingParameter &&
                !IsNotAssigned(
                    rebarType))
            {
                return;
            }

            Element host =
                GetHostElement(
                    doc,
                    rebar);

            result.Add(
                new RebarAuditItem
                {
                    ElementId =
                        rebar.Id,

                    HostId =
                        host != null
                        ? host.Id
                        : ElementId.InvalidElementId,

                    Diameter =
                        GetDiameter(
                            rebar),

                    HostMark =
                        GetHostMark(
                            host),

                    RebarType =
                        missingParameter
                        ? "(параметр йўқ)"
                        : "(нет)",

                    SelectedKey =
                        "(нет)",

                    MissingParameter =
                        missingParameter
                });

            // Recorded only after the item exists, so a later system pass over the same id skips
            // it.
            addedIds.Add(
                rebar.Id);
        }

        /// <summary>
        /// The area argument can be either an AreaReinforcement or a PathReinforcement. When the
        /// system's list is null or empty, its dependent RebarInSystem elements are used instead.
        /// Null ids, invalid ids, ids already reported and ids that do not resolve to a
        /// RebarInSystem are skipped.
        /// </summary>
        private void AddSystemRebars(
            Document doc,
            Element area,
            IList<ElementId> rebarIds,
            List<RebarAuditItem> result,
            HashSet<ElementId> addedIds)
        {
            if (rebarIds == null ||
                rebarIds.Count == 0)
            {
                rebarIds =
                    area.GetDependentElements(
                        new ElementClassFilter(
                            typeof(RebarInSystem)));
            }

            if (rebarIds == null)
                return;

            foreach (
                ElementId rebarId
                in rebarIds)
            {
                if (rebarId == null)
                    continue;

                if (rebarId ==
                    ElementId.InvalidElementId)
                {
                    continue;
                }

                if (addedIds.Contains(
                    rebarId))
                {
                    continue;
                }

                RebarInSystem rebar =
                    doc.GetElement(
                        rebarId)
                    as RebarInSystem;

                if (rebar == null)
                    continue;

                AddRebarInSystemIfNeeded(
                    doc,
                    rebar,
                    result,
                    addedIds);
            }
        }

        /// <summary>
        /// Applies the same missing-or-unassigned rule as AddRebarIfNeeded. GetHostElement resolves
        /// the host through the owning area or path system instead of a direct host id.
        /// </summary>
        private void AddRebarInSystemIfNeeded(
            Document doc,
            RebarInSystem rebar,
            List<RebarAuditItem> result,
            HashSet<ElementId> addedIds)
        {
            if (rebar == null)
                return;

            if (addedIds.Contains(
                rebar.Id))
            {
                return;
            }

            bool missingParameter =
                rebar.LookupParameter(
                    RebarTypeParameterName)
                == null;

            string rebarType =
                GetParameterValue(
                    rebar,
                    RebarTypeParameterName);

            if (!missingParameter &&
                !IsNotAssigned(
                    rebarType))
            {
                return;
            }

            Element host =
                GetHostElement(
                    doc,
                    rebar);

            result.Add(
                new RebarAuditItem
                {
                    ElementId =
                        rebar.Id,

                    HostId =
                        host != null
                        ? host.Id
                        : ElementId.InvalidElementId,

                    Diameter =
                        GetDiameter(
                            rebar),

                    HostMark =
                        GetHostMark(
                            host),

                    RebarType =
                        missingParameter
                        ? "(параметр йўқ)"
                        : "(нет)",

                    SelectedKey =
                        "(нет)",

                    MissingParameter =
                        missingParameter
                });

            addedIds.Add(
                rebar.Id);
        }

        /// <summary>
        /// Returns an empty list when no key schedule is found. Collecting with the schedule's view
        /// id yields the schedule's rows. A row is skipped when either parameter is absent or
        /// blank. Key names and komplekt names are trimmed, and duplicate key names are not
        /// removed.
        /// </summary>
        public List<RebarKeyOption>
            GetKeyOptions(
                Document doc)
        {
            List<RebarKeyOption> result =
                new List<RebarKeyOption>();

            ViewSchedule schedule =
                FindKeySchedule(
                    doc);

            if (schedule == null)
                return result;

            FilteredElementCollector collector =
                new FilteredElementCollector(
                    doc,
                    schedule.Id);

            collector
                .WhereElementIsNotElementType();

            foreach (
                Element element
                in collector)
            {
                Parameter keyNameParameter =
                    element.LookupParameter(
                        KeyNameParameterName);

                Parameter komplektParameter =
                    element.LookupParameter(
                        KomplektParameterName);

                if (keyNameParameter == null ||
                    komplektParameter == null)
                {
                    continue;
                }

                string keyName =
                    GetParameterText(
                        keyNameParameter);

                string komplektName =
                    GetParameterText(
                        komplektParameter);

                if (string.IsNullOrWhiteSpace(
                        keyName) ||
                    string.IsNullOrWhiteSpace(
                        komplektName) ||
                    string.Equals(
                        keyName,
                        KeyNameParameterName,
                        StringComparison
                            .OrdinalIgnoreCase))
                {
                    continue;
                }

                result.Add(
                    new RebarKeyOption
                    {
                        KeyName =
                            keyName.Trim(),

                        Komplekt =
                            komplektName.Trim()
                    });
            }

            return result;
        }

        /// <summary>
        /// Returns false and changes nothing in each of these cases: the key is blank or the
        /// "(нет)" placeholder, the element is missing, there is no schedule, the target parameter
        /// is missing, read-only or not an ElementId parameter, or no row matches the key. It
        /// returns true only after the parameter is set.
        /// </summary>
        public bool ApplyKey(
            Document doc,
            ElementId rebarId,
            string keyName)
        {
            if (string.IsNullOrWhiteSpace(
                keyName))
            {
                return false;
            }

            if (keyName ==
                "(нет)")
            {
                return false;
            }

            Element element =
                doc.GetElement(
                    rebarId);

            if (element == null)
                return false;

            ViewSchedule schedule =
                FindKeySchedule(
                    doc);

            if (schedule == null)
                return false;

            // The parameter the schedule is keyed on decides which rebar parameter is written. The
            // type parameter constant is used only when that name is blank.
            string parameterName =
                schedule
                .KeyScheduleParameterName;

            if (string.IsNullOrWhiteSpace(
                    parameterName))
            {
                parameterName =
                    RebarTypeParameterName;
            }

            Parameter targetParameter =
                element.LookupParameter(
                    parameterName);

            if (targetParameter == null)
                return false;

            if (targetParameter
                .IsReadOnly)
            {
                return false;
            }

            if (targetParameter
                .StorageType !=
                StorageType.ElementId)
            {
                return false;
            }

            Element keyElement =
                FindKeyElement(
                    doc,
                    schedule,
                    keyName);

            if (keyElement == null)
                return false;

            targetParameter.Set(
                keyElement.Id);

            return true;
        }

        /// <summary>
        /// Returns the first row whose key name matches after trimming both sides and ignoring
        /// case, or null when none does. For example, " a500 " matches a row holding "A500". Rows
        /// without a value for the key parameter are skipped.
        /// </summary>
        private Element FindKeyElement(
            Document doc,
            ViewSchedule schedule,
            string keyName)
        {
            FilteredElementCollector collector =
                new FilteredElementCollector(
                    doc,
                    schedule.Id);

            collector
                .WhereElementIsNotElementType();

            foreach (
                Element element
                in collector)
            {
                Parameter keyNameParameter =
                    element.LookupParameter(
                        KeyNameParameterName);

                if (keyNameParameter == null)
                    continue;

                if (!keyNameParameter
                    .HasValue)
                {
                    continue;
                }

                string value =
                    GetParameterText(
                        keyNameParameter);

                if (string.IsNullOrWhiteSpace(
                    value))
                {
                    continue;
                }

                if (string.Equals(
                    value.Trim(),
                    keyName.Trim(),
                    StringComparison
                        .OrdinalIgnoreCase))
                {
                    return element;
                }
            }

            return null;
        }

        /// <summary>
        /// Considers only key schedules. A schedule whose name matches the constant wins. Otherwise
        /// the first one keyed on the rebar type parameter is returned. Null is returned when
        /// neither rule matches. When several schedules qualify, collector order decides.
        /// </summary>
        public ViewSchedule FindKeySchedule(
            Document doc)
        {
            List<ViewSchedule> schedules =
                new FilteredElementCollector(doc)
                .OfClass(
                    typeof(
                        ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(
                    x =>
                        x.Definition != null &&
                        x.Definition
                        .IsKeySchedule)
                .ToList();

            ViewSchedule bySysName =
                schedules.FirstOrDefault(
                    x =>
                        string.Equals(
                            x.Name,
                            KeyScheduleName,
                            StringComparison
                                .OrdinalIgnoreCase));

            if (bySysName != null)
                return bySysName;

            return schedules.FirstOrDefault(
                x =>
                    string.Equals(
                        x
                        .KeyScheduleParameterName,
                        RebarTypeParameterName,
                        StringComparison
                            .OrdinalIgnoreCase));
        }

        /// <summary>
        /// A Rebar uses its own host id. A RebarInSystem goes through its SystemId to the area or
        /// path reinforcement and takes that system's host. Any other element, or any invalid id
        /// along the way, gives null. doc.GetElement may also return null for a stale id.
        /// </summary>
        private Element GetHostElement(
            Document doc,
            Element rebar)
        {
            Rebar hostedRebar =
                rebar as Rebar;

            if (hostedRebar != null)
            {
                ElementId hostId =
                    hostedRebar.GetHostId();

                if (hostId == null ||
                    hostId ==
                    ElementId.InvalidElementId)
                {
                    return null;
                }

                return doc.GetElement(
                    hostId);
            }

            RebarInSystem systemRebar =
                rebar as RebarInSystem;

            if (systemRebar != null)
            {
                ElementId systemId =
                    systemRebar.SystemId;

                if (systemId == null ||
                    systemId ==
                    ElementId.InvalidElementId)
                {
                    return null;
                }

                Element system =
                    doc.GetElement(
                        systemId);

                AreaReinforcement
                    areaReinforcement =
                    system as
                    AreaReinforcement;

                if (areaReinforcement != null)
                {
                    ElementId areaHostId =
                        areaReinforcement
                        .GetHostId();

                    if (areaHostId == null ||
                        areaHostId ==
                        ElementId.InvalidElementId)
                    {
                        return null;
                    }

                    return doc.GetElement(
                        areaHostId);
                }

                PathReinforcement
                    pathReinforcement =
                    system as
                    PathReinforcement;

                if (pathReinforcement != null)
                {
                    ElementId pathHostId =
                        pathReinforcement
                        .GetHostId();

                    if (pathHostId == null ||
                        pathHostId ==
                        ElementId.InvalidElementId)
                    {
                        return null;
                    }

                    return doc.GetElement(
                        pathHostId);
                }
            }

            return null;
        }

        /// <summary>
        /// Tries the built-in mark first, then a parameter named "Марка", and uses the first
        /// non-blank text it finds. If neither gives text, or the host is null, it returns the
        /// placeholder.
        /// </summary>
        private string GetHostMark(
            Element host)
        {
            if (host == null)
                return "(марка йўқ)";

            Parameter markParameter =
                host.get_Parameter(
                    BuiltInParameter
                    .ALL_MODEL_MARK);

            if (markParameter != null &&
                markParameter.HasValue)
            {
                string value =
                    markParameter.AsString();

                if (!string.IsNullOrWhiteSpace(
                    value))
                {
                    return value;
                }
            }

            Parameter markRu =
                host.LookupParameter(
                    "Марка");

            if (markRu != null &&
                markRu.HasValue)
            {
                string value =
                    markRu.AsString();

                if (!string.IsNullOrWhiteSpace(
                    value))
                {
                    return value;
                }
            }

            return "(марка йўқ)";
        }

        /// <summary>
        /// Searches in four steps until it finds a parameter with a value: the built-in diameter on
        /// the instance, a parameter named "Диаметр" on the instance, then the same two on the
        /// element's type.
        /// </summary>
        private string GetDiameter(
            Element rebar)
        {
            Parameter diameterParameter =
                rebar.get_Parameter(
                    BuiltInParameter
                    .REBAR_BAR_DIAMETER);

            if (diameterParameter == null ||
                !diameterParameter.HasValue)
            {
                diameterParameter =
                    rebar.LookupParameter(
                        "Диаметр");
            }

            if (diameterParameter == null ||
                !diameterParameter.HasValue)
            {
                ElementId typeId =
                    rebar.GetTypeId();

                if (typeId != null &&
                    typeId !=
                    ElementId.InvalidElementId)
                {
                    Element type =
                        rebar.Document
                        .GetElement(
                            typeId);

                    if (type != null)
                    {
                        diameterParameter =
                            type.get_Parameter(
                                BuiltInParameter
                                .REBAR_BAR_DIAMETER);

                        if (diameterParameter == null ||
                            !diameterParameter
                            .HasValue)
                        {
                            diameterParameter =
                                type.LookupParameter(
                                    "Диаметр");
                        }
                    }
                }
            }

            if (diameterParameter == null ||
                !diameterParameter.HasValue)
            {
                return "(йўқ)";
            }

            if (diameterParameter
                .StorageType ==
                StorageType.Double)
            {
                // Revit stores lengths in feet internally. For example, 0.03937 ft converts to
                // about 12.0 mm, rounds to 12 and is returned as "Ø12".
                double mm =
                    UnitUtils.ConvertFromInternalUnits(
                        diameterParameter
                        .AsDouble(),
                        UnitTypeId.Millimeters);

                // Interpolation uses the current culture, so a value of 12.5 can come out with a
                // comma as the decimal separator.
                return $"Ø{Math.Round(mm, 1)}";
            }

            // Non-double storage falls back to Revit's display string. The placeholder is used if
            // that string is blank.
            string value =
                diameterParameter
                .AsValueString();

            if (!string.IsNullOrWhiteSpace(
                value))
            {
                return value;
            }

            return "(йўқ)";
        }

        /// <summary>
        /// Integers come back as the raw number, while double and ElementId values come back as
        /// Revit's formatted display text. A missing parameter, a valueless parameter or an
        /// unsupported storage type gives null.
        /// </summary>
        private string GetParameterText(
            Parameter parameter)
        {
            if (parameter == null)
                return null;

            if (!parameter.HasValue)
                return null;

            switch (parameter.StorageType)
            {
                case StorageType.String:
                    return parameter.AsString();

                case StorageType.Integer:
                    return parameter
                        .AsInteger()
                        .ToString();

                case StorageType.Double:
                    return parameter
                        .AsValueString();

                case StorageType.ElementId:
                    return parameter
                        .AsValueString();

                default:
                    return null;
            }
        }

        /// <summary>
        /// Finds the parameter by name on the element and converts it the same way as
        /// GetParameterText. A null result here feeds IsNotAssigned as "not assigned".
        /// </summary>
        private string GetParameterValue(
            Element element,
            string parameterName)
        {
            if (element == null)
                return null;

            Parameter parameter =
                element.LookupParameter(
                    parameterName);

            if (parameter == null ||
                !parameter.HasValue)
            {
                return null;
            }

            switch (parameter.StorageType)
            {
                case StorageType.String:
                    return parameter.AsString();

                case StorageType.Integer:
                    return parameter
                        .AsInteger()
                        .ToString();

                case StorageType.Double:
                    return parameter
                        .AsValueString();

                case StorageType.ElementId:
                    return parameter
                        .AsValueString();

                default:
                    return null;
            }
        }

        /// <summary>
        /// For example, null, "   " and " (НЕТ) " all count as not assigned. "A500" counts as
        /// assigned.
        /// </summary>
        private bool IsNotAssigned(
            string value)
        {
            if (string.IsNullOrWhiteSpace(
                value))
            {
                return true;
            }

            return string.Equals(
                value.Trim(),
                "(нет)",
                StringComparison
                    .OrdinalIgnoreCase);
        }
    }
}
