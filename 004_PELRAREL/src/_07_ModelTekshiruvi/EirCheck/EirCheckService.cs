/*
 * Checks how well a Revit project model meets the EIR/BEP parameter requirements and returns a
 * list of issues for each check. Run gathers the countable elements in the categories the EIR
 * parameters bind to, then runs each check through Guard. Every check writes into one shared issue
 * list, and all but the missing-parameter check go through AddGrouped, so each row covers one
 * category. The four blank-value checks and the state check run only when that parameter is bound.
 * The multi-level, material and Generic Model checks look at geometry, materials or category and
 * always run.
 */
using Autodesk.Revit.DB;
using PelraRel._07_ModelTekshiruvi.ModelChecker;
using PelraRel.Core.Localization;

namespace PelraRel._07_ModelTekshiruvi.EirCheck;

/// <summary>
/// Модель EIR/BEP'га қаншалик мос келишини текшириш — инвесторга кўрсатиладиган
/// маъноли рўйхат: параметр йўқми, иш бўлаги/смета коди бўшми, қават бўйича
/// бўлинмаганми, материали бор-йўқми.
///
/// Ҳар текширув Guard() ичида ишлайди — биттасининг хатоси қолганларини
/// тўхтатмайди, ўтказиб юборилгани Skipped'га ёзилади.
/// </summary>
public sealed class EirCheckService
{
    private readonly Document _doc;

    /// <summary>
    /// Run never clears this list, so calling Run again on the same instance adds to the earlier
    /// entries.
    /// </summary>
    public List<string> Skipped { get; } = new();

    public EirCheckService(Document doc) { _doc = doc; }

    /// <summary>
    /// These labels are recomputed through Lang.Pick on every access. Each one is both the Check
    /// value on issues and the name Guard writes to Skipped.
    /// </summary>
    public static string CheckMissingParam =>
        Lang.Pick("Параметр лойиҳада йўқ", "Параметр отсутствует в проекте");

    public static string CheckIshBolagi =>
        Lang.Pick("Иш бўлаги бўш", "Захватка не заполнена");

    public static string CheckSmetaKodi =>
        Lang.Pick("Смета коди бўш", "Сметный код не заполнен");

    public static string CheckIshTuri =>
        Lang.Pick("Иш тури (WBS) бўш", "Вид работ (WBS) не заполнен");

    public static string CheckBolim =>
        Lang.Pick("Бўлим бўш", "Раздел не заполнен");

    public static string CheckHolat =>
        Lang.Pick("Ҳолат қиймати нотўғри", "Неверное значение состояния");

    public static string CheckMultiLevel =>
        Lang.Pick("Қават бўйича бўлинмаган", "Не разделено по этажам");

    public static string CheckMaterial =>
        Lang.Pick("Материал берилмаган", "Не задан материал");

    public static string CheckGeneric =>
        Lang.Pick("Generic Model", "Generic Model");

    /// <summary>Текширувни бажаради ва топилган муаммоларни даража, текширув ва
    /// матн бўйича тартибланган рўйхат қилиб қайтаради.</summary>
    public List<ModelIssue> Run()
    {
        // Every check appends to this one list, so its order before the final sort depends only on
        // the order the checks run in.
        var issues = new List<ModelIssue>();

        // Текшириладиган элементлар — EIR параметрлари боғланадиган категориялар
        var cats = PelrarelEirParams.BuildCategorySet(_doc);
        var catIds = new List<ElementId>();
        foreach (Category c in cats) catIds.Add(c.Id);
        // The collector filters to instances in the EIR categories, and the IsCountable step then
        // runs in memory through LINQ.
        var elements = new FilteredElementCollector(_doc)
            .WhereElementIsNotElementType()
            .WherePasses(new ElementMulticategoryFilter(catIds))
            .Where(IsCountable)
            .ToList();

        // Фақат лойиҳага қўшилган параметрлар бўйича "бўш" текшируви маъноли;
        // қўшилмагани алоҳида хабар қилинади.
        var bound = new HashSet<string>(
            PelrarelEirParams.All.Where(n => PelrarelEirParams.IsBound(_doc, n)));

        // An unbound parameter is reported once here as an Error, and the matching blank-value
        // check below is skipped. This means a missing parameter never also produces a per-element
        // report.
        Guard(CheckMissingParam, () => MissingParams(bound, issues));

        if (bound.Contains("PelraRel_IshBolagi"))
            Guard(CheckIshBolagi, () => Empty(elements, "PelraRel_IshBolagi",
                CheckIshBolagi, IssueLevel.Error,
                Lang.Pick("4D ва иш бўлаклари бўйича ҳажм учун керак.", "Нужно для 4D и объёмов по захваткам."),
                issues));

        // Structural connections are removed from this check through IsEstimated. The other blank
        // checks use every collected element.
        if (bound.Contains("PelraRel_SmetaKodi"))
            Guard(CheckSmetaKodi, () => Empty(
                elements.Where(IsEstimated), "PelraRel_SmetaKodi",
                CheckSmetaKodi, IssueLevel.Error,
                Lang.Pick("Смета нормаси PelraRel SmetaLink орқали бириктирилмаган — сметага тушмайди.", "Норма не назначена через PelraRel SmetaLink — не попадёт в смету."),
                issues));

        if (bound.Contains("PelraRel_IshTuri"))
            Guard(CheckIshTuri, () => Empty(elements, "PelraRel_IshTuri",
                CheckIshTuri, IssueLevel.Warning,
                Lang.Pick("4D графикка боғлаш учун WBS коди керак.", "Для привязки к 4D-графику нужен код WBS."),
                issues));

        if (bound.Contains("PelraRel_Bolim"))
            Guard(CheckBolim, () => Empty(elements, "PelraRel_Bolim",
                CheckBolim, IssueLevel.Warning,
                Lang.Pick("Бўлим (AR, KJ, OV…) кўрсатилмаган.", "Не указан раздел (AR, KJ, OV…)."),
                issues));

        if (bound.Contains("PelraRel_Holat"))
            Guard(CheckHolat, () => Holat(elements, issues));

        // Қаватлараро бўлинмаганлик — геометрия
        Guard(CheckMultiLevel, () => MultiLevel(elements, issues));

        Guard(CheckMaterial, () => Materials(elements, issues));

        // Generic Model категориясидаги элементлар
        Guard(CheckGeneric, () => Generic(elements, issues));

        // The sort follows the numeric order of IssueLevel, then the check label and the text as
        // plain strings.
        return issues.OrderBy(i => i.Level).ThenBy(i => i.Check).ThenBy(i => i.Text).ToList();
    }

    // ── 1) Параметр қўшилганми ─────────────────────────────────────────────

    private void MissingParams(HashSet<string> bound, List<ModelIssue> issues)
    {
        // Each EIR parameter name that is not in the bound set gives one issue, and the elements
        // list is left unset.
        foreach (var name in PelrarelEirParams.All.Where(n => !bound.Contains(n)))
        {
            issues.Add(new ModelIssue
            {
                Level = IssueLevel.Error,
                Check = CheckMissingParam,
                Text = $"{name} — " + Lang.Pick("«EIR параметрлари» тугмаси билан қўшинг.", "добавьте кнопкой «Параметры EIR».")
            });
        }
    }

    // ── 2) Бир ўлчовли текширувлар (иш бўлаги, смета, иш тури, бўлим) ─────

    private void Empty(IEnumerable<Element> elements, string param, string check,
                        IssueLevel level, string why, List<ModelIssue> issues)
    {
        // An element is flagged only when Read returns null. Whether a blank string counts
        // therefore depends on what Read returns for it.
        AddGrouped(elements.Where(e => PelrarelEirParams.Read(e, param) == null),
                   check, level, why, issues);
    }

    private void Holat(List<Element> elements, List<ModelIssue> issues)
    {
        // The comparison ignores case, so "loyiha" matches "Loyiha".
        var allowed = new HashSet<string>(PelrarelEirParams.HolatValues, StringComparer.OrdinalIgnoreCase);
        AddGrouped(elements.Where(e =>
        {
            var v = PelrarelEirParams.Read(e, "PelraRel_Holat");
            // A null value is not reported here, because elements with no state are left out. Only
            // filled values outside the allowed set are flagged.
            return v != null && !allowed.Contains(v);
        }), CheckHolat, IssueLevel.Warning,
        Lang.Pick("Рухсат этилган қийматлар: Loyiha / Bajarilgan / Qabul qilingan.", "Допустимые значения: Проект / Выполнено / Принято."), issues);
    }

    // ── 3) Бир неча қаватдан ўтадиган девор ва колонналар ──────────────────

    private void MultiLevel(List<Element> elements, List<ModelIssue> issues)
    {
        var levelElevations = new FilteredElementCollector(_doc)
            .OfClass(typeof(Level)).Cast<Level>()
            .Select(l => l.ProjectElevation).OrderBy(x => x).ToList();
        if (levelElevations.Count < 3) return;  // 1-2 қават — маъни йўқ

        const double bandFt = 0.9842519685039369;  // 0.3 м

        var flagged = new List<Element>();
        foreach (var e in elements)
        {
            // Only walls and the two column categories are measured. Beams, floors and all other
            // elements are ignored.
            if (!(e is Wall
               || IsCategory(e, BuiltInCategory.OST_StructuralColumns)
               || IsCategory(e, BuiltInCategory.OST_Columns))) continue;

            BoundingBoxXYZ? bb = null;
            // If reading the bounding box throws, the element is treated as having no box and
            // skipped, and it is not reported.
            try { bb = e.get_BoundingBox(null); } catch { }
            if (bb == null) continue;
            var lo = bb.Min.Z + bandFt;
            var hi = bb.Max.Z - bandFt;   // қават сатҳлари чегарасидаги зарарсиз чатишишни чиқариб ташлаймиз
            // For example, a wall with a box from Z=0 to Z=20 ft gives lo≈0.98 and hi≈19.02. With
            // levels at 0, 10 and 20, only the level at 10 lies strictly inside, so the wall is
            // flagged. Anything shorter than two bands (about 1.97 ft) is skipped here.
            if (hi <= lo) continue;
            // биронта қават сатҳи шу чегаралар ичида — бу элемент демак бир неча қават кесяпти
            if (levelElevations.Any(z => z > lo && z < hi)) flagged.Add(e);
        }

        AddGrouped(flagged, CheckMultiLevel, IssueLevel.Warning,
                   Lang.Pick("Элемент бир неча қаватдан ўтади — қават (ва иш бўлаги) чегарасида бўлинг, акс ҳолда 4D ва ҳажм қават бўйича ажралмайди.", "Элемент проходит через несколько этажей — разделите по этажам (и захваткам), иначе 4D и объёмы не делятся по этажам."), issues);
    }

    // ── 4) Материал йўқ/Default ─────────────────────────────────────────────

    private void Materials(List<Element> elements, List<ModelIssue> issues)
    {
        // Many instances share one type, so each type's compound structure is checked only once.
        var typeCache = new Dictionary<ElementId, bool>();  // тип бўйича натижа кэши
        var missing = new List<Element>();

        foreach (var e in elements)
        {
            var typeId = e.GetTypeId();
            // Elements with no type cannot be checked by either branch below, so they are skipped.
            if (typeId == ElementId.InvalidElementId) continue;
            var type = _doc.GetElement(typeId);

            // Қатламли типлар: бирорта қатламда материал йўқ ёки Default
            if (type is HostObjAttributes hostType)
            {
                if (!typeCache.TryGetValue(typeId, out var bad))
                {
                    bad = false;
                    CompoundStructure? cs = null;
                    try { cs = hostType.GetCompoundStructure(); } catch { }
                    if (cs != null)
                        foreach (var layer in cs.GetLayers())
                            if (layer.Width > 1e-9 && IsMissingMaterial(layer.MaterialId))
                            { bad = true; break; }
                    typeCache[typeId] = bad;
                }
                if (bad) missing.Add(e);
                // A host type is handled only by the layer check, even if its element is also in a
                // structural category.
                continue;
            }

            // Колонна / балка / пойдевор — конструктив материал инстансда ёки типда
            if (IsCategory(e, BuiltInCategory.OST_StructuralColumns)
             || IsCategory(e, BuiltInCategory.OST_StructuralFraming)
             || IsCategory(e, BuiltInCategory.OST_StructuralFoundation))
            {
                var matParam = e.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)?.AsElementId();
                // The instance parameter wins. The type parameter is read only when the instance
                // gives null or an invalid id.
                if (matParam == null || matParam == ElementId.InvalidElementId)
                    matParam = type?.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)?.AsElementId();
                // Null means neither the instance nor its type has the parameter. An invalid or
                // default id is caught by IsMissingMaterial.
                if (matParam == null || IsMissingMaterial(matParam)) missing.Add(e);
            }
        }

        AddGrouped(missing, CheckMaterial, IssueLevel.Warning,
                   Lang.Pick("Қатлам ёки конструкцияда материал йўқ ёки «Default» — ҳажм материал бўйича нотўғри чиқади.", "У слоя или конструкции нет материала или он «Default» — объёмы по материалам будут неверны."), issues);
    }

    // ── 5) Generic Model ───────────────────────────────────────────────────

    private void Generic(List<Element> elements, List<ModelIssue> issues)
    {
        // This check does no parameter or geometry test. Every Generic Model element in the
        // collected set is listed as Info.
        var flagged = elements
            .Where(e => IsCategory(e, BuiltInCategory.OST_GenericModel))
            .ToList();
        AddGrouped(flagged, CheckGeneric, IssueLevel.Info,
                   Lang.Pick("Generic Model категорияли элементлар — ҳажмли конструкция учун тўғри категорияни (колонна, балка, плита…) танланг.", "Элементы категории Generic Model — для объёмных конструкций выберите правильную категорию (колонна, балка, плита…)."), issues);
    }

    // ── ёрдамчилар ──────────────────────────────────────────────────────────

    private static bool IsCountable(Element e)
    {
        // View-specific elements and elements without a category are never counted, so later
        // checks can rely on Category being set.
        if (e == null || e.Category == null || e.ViewSpecific) return false;
        // Ичма-ич (nested) оила нусхалари ташланади — ота элемент санаб бўлинган
        if (e is FamilyInstance fi && fi.SuperComponent != null) return false;
        return true;
    }

    /// <summary>Смета коди текширувига кирадиган элементлар — конструктив
    /// боғланмалар (connections) бундан мустасно.</summary>
    private static bool IsEstimated(Element e)
        => !IsCategory(e, BuiltInCategory.OST_StructConnections);

    /// <summary>
    /// Returns true for a null or invalid id, for an id that is not a Material, and for a material
    /// whose name counts as default.
    /// </summary>
    private bool IsMissingMaterial(ElementId id)
    {
        if (id == null || id == ElementId.InvalidElementId) return true;
        var mat = _doc.GetElement(id) as Material;
        if (mat == null) return true;
        var name = mat.Name ?? "";
        // The match is a substring search that ignores case, so a name like "Concrete Default 2"
        // also counts as missing.
        return name.IndexOf("Default", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("По умолчанию", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool IsCategory(Element e, BuiltInCategory bic)
        => e.Category != null && e.Category.Id.Value == (long)bic;

    private static void AddGrouped(IEnumerable<Element> elements, string check, IssueLevel level,
                                    string why, List<ModelIssue> issues)
    {
        // Категория бўйича гуруҳлаймиз — ҳар элемент учун алоҳида қатор эмас,
        // инвесторга тушунарли "Девор: 2040 та элемент…"
        foreach (var group in elements.GroupBy(e => e.Category?.Name ?? "—").OrderBy(g => g.Key))
        {
            var ids = group.Select(e => e.Id).ToList();
            issues.Add(new ModelIssue
            {
                Level = level,
                Check = check,
                Text = $"{group.Key}: {ids.Count}" + Lang.Pick(" та элемент. ", " элем. ") + why,
                Elements = ids
            });
        }
    }

    private void Guard(string name, Action a)
    {
        // A failing check records its message in Skipped and is reported without stopping Run.
        // Rows it added before throwing stay in the shared issue list.
        try { a(); } catch (Exception ex) { Skipped.Add($"{name}: {ex.Message}"); Core.Feedback.CrashReporter.Report($"EirCheck.{name}", ex, "check", false); }
    }
}
