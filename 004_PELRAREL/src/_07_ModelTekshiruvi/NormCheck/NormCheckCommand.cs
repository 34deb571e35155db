/*
 * Runs a read-only normative check of the active Revit model and reports the results. After a
 * license gate, a four-link dialog picks a building-type code, or null for general rules only.
 * NormCheckService then loads the rules, checks the document and formats a text report. A summary
 * dialog shows the first report line, with the full text under expanded content. Elements from
 * rules with status "XATO" or "OGOHLANTIRISH" are gathered into a distinct id list that the user
 * can select and zoom to. The DTO classes map JSON rule-set keys through their DataMember names,
 * and NormResult and NormViolation hold per-rule outcomes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Localization;
using PelraRel.Core.Licensing;

namespace PelraRel._07_ModelTekshiruvi.NormCheck;

/// <summary>
///     Normativ tekshiruv: loyiha modeli joriy KMQ qoidalariga muvofiqmi?
///     Qoidalar — ShNQ (PELRAREL MCP) bilim paketidan.
///     O‘zgartirish yo‘q, faqat hisobot (read-only).
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class NormCheckCommand : IExternalCommand
{
    /// <summary>
    /// Recomputed on every access, so the title follows whichever language Lang.Pick selects at
    /// that moment.
    /// </summary>
    private static string Title => Lang.Pick("PelraRel — Норматив текширув", "PelraRel — Нормативная проверка");

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The license check comes before anything reads the document; a refusal ends as Cancelled,
        // not Failed.
        if (!LicenseGuard.Demand(GetType()))
            return Result.Cancelled;

        var uiDoc = commandData.Application.ActiveUIDocument;
        // With no open document there is nothing to check, so the command cancels quietly.
        if (uiDoc == null)
            return Result.Cancelled;
        var doc = uiDoc.Document;

        // Bino turi — tekshiruv to‘plami shunga qarab tanlanadi
        string buildingType;
        // The using block disposes the dialog once the choice has been turned into a building-type
        // code, before any rules are loaded.
        using (var btd = new LTaskDialog(Title)
        {
            MainInstruction = Lang.Pick("Бино тури қандай?", "Какой тип здания?"),
            MainContent = Lang.Pick("Хона баландлиги, майдони, эшик ва зина талаблари бино турига боғлиқ (ШНҚ 2.08.01-24, 2.08.02-23, 2.08.04-24). Ёнғин хавфсизлиги (ШНҚ 2.01.02-04) барча бинога қўлланади.", "Требования к высоте и площади помещений, дверям и лестницам зависят от типа здания (ШНК 2.08.01-24, 2.08.02-23, 2.08.04-24). Пожарная безопасность (ШНК 2.01.02-04) — для всех зданий.")
        })
        {
            btd.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Lang.Pick("Турар жой", "Жилое здание"), "ШНҚ 2.08.01-24");
            btd.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, Lang.Pick("Жамоат биноси", "Общественное здание"), "ШНҚ 2.08.02-23");
            btd.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, Lang.Pick("Маъмурий бино", "Административное здание"), "ШНҚ 2.08.04-24");
            btd.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, Lang.Pick("Фақат умумий қоидалар", "Только общие правила"),
                Lang.Pick("Ёнғин хавфсизлиги, конструкциялар, EIR", "Пожарная безопасность, конструкции, EIR"));
            btd.CommonButtons = TaskDialogCommonButtons.Cancel;
            switch (btd.Show())
            {
                case TaskDialogResult.CommandLink1:
                    buildingType = "turar_joy";
                    break;
                case TaskDialogResult.CommandLink2:
                    buildingType = "jamoat";
                    break;
                case TaskDialogResult.CommandLink3:
                    buildingType = "mamuriy";
                    break;
                case TaskDialogResult.CommandLink4:
                    // A null building type is passed on. AppliesToBuilding returns false for a
                    // null or blank building whenever a rule has a non-empty Scope.
                    buildingType = null!;
                    break;
                // Cancel, or closing the dialog any other way, ends the command without checking
                // anything.
                default:
                    return Result.Cancelled;
            }
        }

        try
        {
            // The second output of LoadRules is discarded; only the rule list is used here.
            var rules = NormCheckService.LoadRules(out _);
            // An empty rule list is reported to the user and ends as Cancelled, so Revit records
            // no failure.
            if (rules.Count == 0)
            {
                LTaskDialog.Show(Title, Lang.Pick("Норматив қоидалар топилмади. PELRAREL MCP билим пакетини ўрнатинг (UPDATE_PELRAREL_MCP).", "Нормативные правила не найдены. Установите пакет знаний PELRAREL MCP (UPDATE_PELRAREL_MCP)."));
                return Result.Cancelled;
            }

            // Any notes produced by the check come back through the out parameter and go into the
            // report together with the results.
            var results = NormCheckService.Check(doc, rules, null, buildingType, out var notes);
            // The single report string is used twice below: its first line becomes the dialog
            // summary and the whole text becomes the expanded details.
            var report = NormCheckService.ToUserText(results, notes, buildingType, 15);

            // Distinct collapses an element flagged by several failing or warning rules into one
            // id, so bad.Count counts elements, not violations. For example, a wall breaking two
            // rules adds 1.
            var bad = results.Where(r => r.Status == "XATO" || r.Status == "OGOHLANTIRISH")
                .SelectMany(r => r.Violations.Select(v => v.Id)).Distinct().ToList();

            // fails and warns count rules by status, unlike bad, which counts elements.
            var fails = results.Count(r => r.Status == "XATO");
            var warns = results.Count(r => r.Status == "OGOHLANTIRISH");
            using var td = new LTaskDialog(Title)
            {
                MainInstruction = fails + warns == 0
                    ? Lang.Pick("Текширилган қоидалар бўйича хато топилмади", "Нарушений по проверенным правилам не найдено")
                    : Lang.Pick($"Хато: {fails} қоида, огоҳлантириш: {warns} қоида — {bad.Count} та элемент", $"Нарушения: {fails} правил, предупреждения: {warns} — {bad.Count} элементов"),
                MainContent = report.Split('\n').FirstOrDefault() + Lang.Pick("\n\nТўлиқ рўйхат, ШНҚ бандлари ва хатоли элементлар — «Тафсилотлар» да.", "\n\nПолный список с пунктами ШНК и элементами — в «Подробностях»."),
                ExpandedContent = report
            };
            // The selection link is offered only when there is at least one element to select.
            if (bad.Count > 0)
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Lang.Pick("Хатоли элементларни танлаш", "Выделить элементы с нарушениями"));
            td.CommonButtons = TaskDialogCommonButtons.Close;
            if (td.Show() == TaskDialogResult.CommandLink1)
            {
                // The current selection is replaced, not extended. Any exception from ShowElements
                // is swallowed, so the selection stays and the command still succeeds.
                uiDoc.Selection.SetElementIds(bad);
                try { uiDoc.ShowElements(bad); } catch { }
            }

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Setting message passes the error text back to Revit alongside the Failed result.
            message = ex.Message;
            LTaskDialog.Show(Title, Lang.Pick("Хато: ", "Ошибка: ") + ex.Message);
            return Result.Failed;
        }
    }
}

/// <summary>
/// JSON shape of a rule's "applies" block. Each list is a set of strings under its own key; how
/// they are matched is up to the checking code.
/// </summary>
[DataContract]
public sealed class NormFilterDto
{
    [DataMember(Name = "type_contains")] public List<string> TypeContains { get; set; }
    [DataMember(Name = "type_not_contains")] public List<string> TypeNotContains { get; set; }
    [DataMember(Name = "name_contains")] public List<string> NameContains { get; set; }
    [DataMember(Name = "name_not_contains")] public List<string> NameNotContains { get; set; }
    [DataMember(Name = "structural_only")] public bool StructuralOnly { get; set; }
    [DataMember(Name = "level_not_contains")] public List<string> LevelNotContains { get; set; }
    [DataMember(Name = "door_room_not_contains")] public List<string> DoorRoomNotContains { get; set; }
}

/// <summary>
///     Bir KMQ qoidasi (JSON formatida).
/// </summary>
[DataContract]
public sealed class NormRuleDto
{
    [DataMember(Name = "id")] public string Id { get; set; }
    [DataMember(Name = "title")] public string Title { get; set; }
    [DataMember(Name = "doc")] public string Doc { get; set; }
    [DataMember(Name = "clause")] public string Clause { get; set; }
    [DataMember(Name = "category")] public string Category { get; set; }
    [DataMember(Name = "applies")] public NormFilterDto Applies { get; set; }
    [DataMember(Name = "param")] public string Param { get; set; }
    [DataMember(Name = "param_alt")] public List<string> ParamAlt { get; set; }
    [DataMember(Name = "bip")] public string Bip { get; set; }
    [DataMember(Name = "source")] public string Source { get; set; }
    [DataMember(Name = "unit")] public string Unit { get; set; }
    [DataMember(Name = "op")] public string Op { get; set; }
    /// <summary>
    /// Nullable so that a missing "value" key stays distinguishable from zero. Usable depends on
    /// this for every operator except not_empty.
    /// </summary>
    [DataMember(Name = "value")] public double? Value { get; set; }
    [DataMember(Name = "value2")] public double? Value2 { get; set; }
    /// <summary>
    /// Not nullable, so a rule without "tolerance" deserializes as 0.
    /// </summary>
    [DataMember(Name = "tolerance")] public double Tolerance { get; set; }
    [DataMember(Name = "severity")] public string Severity { get; set; }
    /// <summary>
    /// Compared case-sensitively with the literals "tasdiqlangan" and "manbadan" in FromSource and
    /// Usable; any other status makes the rule unusable.
    /// </summary>
    [DataMember(Name = "status")] public string Status { get; set; }
    [DataMember(Name = "source_url")] public string SourceUrl { get; set; }
    [DataMember(Name = "approved_by")] public string ApprovedBy { get; set; }
    [DataMember(Name = "note")] public string Note { get; set; }
    /// <summary>
    /// Empty or missing Scope means the rule applies to every building type; see AppliesToBuilding.
    /// </summary>
    [DataMember(Name = "scope")] public List<string> Scope { get; set; }
    [DataMember(Name = "ignore_values")] public List<double> IgnoreValues { get; set; }
    [DataMember(Name = "ignore_note")] public string IgnoreNote { get; set; }
    [DataMember(Name = "title_uz")] public string TitleUz { get; set; }
    [DataMember(Name = "title_ru")] public string TitleRu { get; set; }
    [DataMember(Name = "note_uz")] public string NoteUz { get; set; }
    [DataMember(Name = "note_ru")] public string NoteRu { get; set; }
    [DataMember(Name = "ignore_note_uz")] public string IgnoreNoteUz { get; set; }
    [DataMember(Name = "ignore_note_ru")] public string IgnoreNoteRu { get; set; }

    /// <summary>not_empty qoidasidan boshqalari qiymat talab qiladi.</summary>
    public bool NeedsValue => Op != "not_empty";

    /// <summary>Manbadan olingan qoida.</summary>
    public bool FromSource => Status == "manbadan";

    /// <summary>Haqiqiy tekshiruv uchun: tasdiqlangan YoKI manbali + (manba op ga qiymat beradi yoki op qiymat talab qilmaydi).</summary>
    public bool Usable => (Status == "tasdiqlangan" || Status == "manbadan") && (!NeedsValue || Value.HasValue);

    /// <summary>
    /// The building code is trimmed and compared case-insensitively with each Scope entry. Example:
    /// Scope ["jamoat"] with building " JAMOAT " gives true, while the same Scope with a null
    /// building gives false.
    /// </summary>
    public bool AppliesToBuilding(string building)
    {
        if (Scope is not { Count: > 0 }) return true;
        return !string.IsNullOrWhiteSpace(building) && Scope.Any(s =>
            string.Equals(s, building.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Root object of the rules JSON: a version string plus the rule list.
/// </summary>
[DataContract]
public sealed class NormRuleSetDto
{
    [DataMember(Name = "version")] public string Version { get; set; }
    [DataMember(Name = "rules")] public List<NormRuleDto> Rules { get; set; }
}

/// <summary>Bitta buzilgan element (nima uchun).</summary>
public sealed class NormViolation
{
    /// <summary>
    /// Element that broke the rule, used by the command to build its selection list.
    /// </summary>
    public ElementId Id;
    public string Name;
    public string Level;
    public string Actual;
}

/// <summary>Bitta qoida bo‘yicha natija.</summary>
public sealed class NormResult
{
    public NormRuleDto Rule;
    public string Status;
    /// <summary>
    /// Initialized to an empty list so callers can enumerate Violations without a null check.
    /// </summary>
    public List<NormViolation> Violations = new();
    public int Checked;
    public int Missing;
    public int Ignored;
    public int Failed;
}
