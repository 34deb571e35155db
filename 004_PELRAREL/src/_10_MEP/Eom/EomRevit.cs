using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using PelraRel._10_MEP.Common;
using MepUtil = PelraRel._10_MEP.Common.MepUtil;
using PelraRel.Core.Localization;

namespace PelraRel._10_MEP.Eom;

/// <summary>Модель → панели и автоматы (Electrical системы)</summary>
public static class EomRevit
{
    /// <summary>Имена параметров кабеля в моделях (на занжирах) — по очереди</summary>
    public static readonly string[] CableParamNames =
        { "ADSK_Марка кабеля", "ADSK_Кабель", "ADSK_Обозначение кабеля",
          "ADSK_Наименование кабеля", "Марка кабеля", "Кабель" };
    /// <summary>Раздельный вариант: СЕЧЕНИЕ кабеля → (параметр марки, параметр сечения)</summary>
    public static readonly string[][] CableSplitParamNames =
    {
        new[] { "ADSK_Марка проводника", "ADSK_Количество жил и сечение проводника" },
        new[] { "TSL_Марка проводника",  "TSL_Количество жил и сечение проводника" }
    };

    /// <summary>Имена параметра коэффициента спроса на ЩИТе (если в модели задан)</summary>
    public static readonly string[] PanelKcNames = { "ADSK_Коэффициент спроса", "Коэффициент спроса", "Кс" };

    /// <summary>Ключевые имена щитов авар./безопасности в модели (ЩОА — щит освещения аварийного и т.д.) → аварийная нагрузка</summary>
    private static readonly string[] EmergencyPanelKeys =
        { "ЩОА", "ЩАО", "ЩУОА", "ЩАОС", "ППУ", "ПЭСПЗ", "ЩПП", "ЩПЗ" };

    /// <summary>Ключевые слова авар./безопасности для занжира (имя системы + названия потребителей)</summary>
    private static readonly string[] EmergencyTextKeys =
        { "авар", "эвакуац", "пожар", "дымоудал", "подпор", "ппу", "пэспз", "огнест" };

    public static bool IsEmergencyPanel(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Spaces and dots are removed before matching, so "Щ.О.А 1" matches the key "ЩОА".
        var n = name.ToUpperInvariant().Replace(" ", "").Replace(".", "");
        foreach (var k in EmergencyPanelKeys) if (n.Contains(k)) return true;
        return false;
    }
    public static bool IsEmergencyText(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.ToLowerInvariant();
        foreach (var k in EmergencyTextKeys) if (t.Contains(k)) return true;
        return false;
    }

    public static bool IsPanel(Element e) =>
        e != null && e.Category != null && (BuiltInCategory)e.Category.Id.Value == BuiltInCategory.OST_ElectricalEquipment;

    public static List<EomPanel> Collect(Document doc, EomCatalog cat, EomSettings s)
    {
        var panels = new Dictionary<long, EomPanel>();   // panelId -> панель
        var systemOwned = new List<KeyValuePair<ElectricalSystem, EomCircuit>>();

        // нативные электрические СИСТЕМЫ Revit (Electrical Circuits)
        foreach (ElectricalSystem es in new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)))
        {
            try
            {
                if (es.SystemType != ElectricalSystemType.PowerCircuit) continue;     // только силовые цепи
                if (es.BaseEquipment is not FamilyInstance fi || !IsPanel(fi)) continue; // у цепи есть инициатор — щит-источник

                var p = GetPanel(panels, fi, s);
                var c = ReadCircuit(doc, es, cat, s);
                c.Panel = p.Name;
                // Set after ReadCircuit so that a circuit from an emergency panel stays flagged
                // even when its own text has no emergency keywords.
                if (IsEmergencyPanel(p.Name)) c.Emergency = true;    // щит авар./безопасности
                p.Circuits.Add(c);
                systemOwned.Add(new(es, c));
            }
            catch { /* битый/неполный элемент — пропускаем, не крашим выборку */ }
        }
        // ввод щита: цепь другого щита, в составе которой есть этот щит (не сам щит-источник)
        foreach (var pair in systemOwned)
        {
            var es = pair.Key;
            try
            {
                var els = es.Elements; if (els == null) continue;
                foreach (var o in els)
                {
                    if (o is not FamilyInstance fi || !IsPanel(fi)) continue;
                    // The source panel of a circuit also appears in its elements; skipping it
                    // keeps a panel from being recorded as feeding itself.
                    if (es.BaseEquipment != null && fi.Id == es.BaseEquipment.Id) continue;   // шлейф — не источник
                    var p = GetPanel(panels, fi, s);
                    // A panel fed by several circuits keeps only the first one met in collector
                    // order, so each panel has at most one Feed and each circuit feeds at most one
                    // panel.
                    if (p.Feed != null) continue;       // мульти-питание: берём первую цепь, чтобы не плодить узлы
                    p.Feed = pair.Value;                // питаемый щит получает эту цепь как ввод
                    pair.Value.Feeds = p;
                    break;
                }
            }
            catch { }
        }

        // Numbers are left-padded with zeros to 8 characters so that "2" sorts before "10"
        // ("00000002" < "00000010"); longer numbers are not padded and compare as plain text.
        foreach (var p in panels.Values) p.Circuits = p.Circuits.OrderBy(c => c.Number.PadLeft(8, '0'), StringComparer.CurrentCultureIgnoreCase).ToList();
        return panels.Values.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static EomPanel GetPanel(Dictionary<long, EomPanel> panels, FamilyInstance fi, EomSettings s)
    {
        // Panels are cached by element id, so a panel met both as a source and as a fed element is
        // one EomPanel object, and its Kc lookup runs once.
        if (panels.TryGetValue(fi.Id.Value, out var p)) return p;
        var name = MepUtil.Str(fi, BuiltInParameter.RBS_ELEC_PANEL_NAME);
        // A panel with no name gets the family name plus its id, which keeps names unique for
        // sorting and display.
        if (string.IsNullOrWhiteSpace(name)) name = fi.Name + " [" + fi.Id.Value + "]";
        p = new EomPanel { Tag = fi.Id, Name = name.Trim() };
        foreach (var pn in PanelKcNames)
        {
            var kp = MepUtil.FindParam(fi, pn);
            if (kp != null && kp.HasValue && kp.StorageType == StorageType.Double)
            {
                // Values above 1 and up to 100 are read as a percentage, so 80 becomes 0.8;
                // anything left outside (0, 1] is ignored and the next name is tried.
                var v = kp.AsDouble(); if (v > 1.0001 && v <= 100) v /= 100;
                if (v > 0 && v <= 1) { p.Kc = v; break; }
            }
        }
        panels[fi.Id.Value] = p;
        return p;
    }

    private static EomCircuit ReadCircuit(Document doc, ElectricalSystem es, EomCatalog cat, EomSettings s)
    {
        var c = new EomCircuit { Tag = es.Id };
        // The built-in parameter comes first; the CircuitNumber property is only a fallback when
        // it reads empty, and a throw there leaves the number empty.
        c.Number = MepUtil.Str(es, BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER); if (c.Number.Length == 0) try { c.Number = es.CircuitNumber ?? ""; } catch { }
        c.Name = MepUtil.Str(es, BuiltInParameter.RBS_ELEC_CIRCUIT_NAME); if (c.Name.Length == 0) try { c.Name = es.LoadName ?? ""; } catch { }

        // полюса: книжный (Число проводов цепи, RBS_ELEC_NUMBER_OF_POLES = -1140001) важнее PolesNumber
        // системы; без него «3-х проводная» фаза читалась как 1 полюс и выпадала из расчёта фаз.
        int poles = 0;
        try { var bp = es.get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES); if (bp != null && bp.HasValue && bp.StorageType == StorageType.Integer) poles = bp.AsInteger(); } catch { }
        if (poles <= 0) try { poles = es.PolesNumber; } catch { }
        c.Poles = poles <= 0 ? 1 : poles;
        c.U = Conv(MepUtil.Dbl(es, BuiltInParameter.RBS_ELEC_VOLTAGE), UnitTypeId.Volts);
        // With no voltage in the model, 380 V is assumed for three-phase and 220 V otherwise; this
        // relies on Poles already being set above.
        if (c.U < 1) c.U = c.ThreePhase ? 380 : 220;

        var cos = MepUtil.Dbl(es, BuiltInParameter.RBS_ELEC_CIRCUIT_POWER_FACTOR);
        if (cos > 1.0001) cos /= 100.0;              // значение больше 1 интерпретируем как %
        c.Pu = Conv(MepUtil.Dbl(es, BuiltInParameter.RBS_ELEC_REAL_POWER), UnitTypeId.Kilowatts);
        if (c.Pu <= 0)
        {
            var va = Conv(MepUtil.Dbl(es, BuiltInParameter.RBS_ELEC_APPARENT_POWER), UnitTypeId.KilovoltAmperes);
            // Real power of zero falls back to apparent power times the power factor, e.g. 10 kVA
            // at cos 0.9 gives 9 kW; an out-of-range cos uses the settings default.
            c.Pu = va * ((cos > 0.01 && cos <= 1) ? cos : s.CosDefault);
        }
        c.LengthM = MepUtil.M(MepUtil.Dbl(es, BuiltInParameter.RBS_ELEC_CIRCUIT_LENGTH));

        // тип нагрузки — по имени занжира + имена потребителей; наличие светильников — освещение
        var sb = c.Name;
        bool hasLight = false;
        try
        {
            var els = es.Elements;
            if (els != null)
            {
                int k = 0;
                foreach (Element e in els)
                {
                    if (e == null) continue;
                    var bic = e.Category != null ? (BuiltInCategory)e.Category.Id.Value : BuiltInCategory.INVALID;
                    if (bic == BuiltInCategory.OST_LightingFixtures || bic == BuiltInCategory.OST_LightingDevices) hasLight = true;
                    // Only the first five elements add their type and name to the matching text,
                    // which keeps the string short on large circuits; every element is still
                    // checked for lighting.
                    if (k++ < 5) sb += " " + MepUtil.TypeName(e) + " " + e.Name;
                }
            }
        }
        catch { }
        c.Lighting = hasLight;
        // This assignment overwrites Emergency; the panel-name check in Collect runs after
        // ReadCircuit returns, so it can only add the flag, not lose it.
        c.Emergency = IsEmergencyText(sb);
        var ld = cat.FindLoad(sb);
        // The catalog is matched against the combined text first; the "освещение" entry is used
        // only when nothing matched and a lighting element was found.
        if (ld == null && hasLight) ld = cat.FindLoad("освещение");
        c.Kc = ld != null ? ld.Kc : 1.0;

        // коэффициент мощности: осмысленный из модели, иначе из справочника, иначе 0.95 для освещения или по умолчанию
        if (cos > 0.01 && cos < 0.999) c.Cos = cos;
        else c.Cos = ld != null ? ld.Cos : (cos >= 0.999 & hasLight ? 0.95 : s.CosDefault);
        return c;
    }

    private static double Conv(double v, ForgeTypeId unit)
    {
        // Near-zero values return 0 without conversion; if the conversion throws, the raw internal
        // value is returned unchanged.
        if (Math.Abs(v) < 1e-12) return 0;
        try { return UnitUtils.ConvertFromInternalUnits(v, unit); } catch { return v; }
    }

    /// <summary>
    /// Запись результатов расчёта обратно в модель.
    /// → в модель: In (А) — номинал автомата в параметр RBS_ELEC_CIRCUIT_RATING_PARAM (А);
    /// → в модель: кабель из таблицы «Кабель» (марка/сечение) — в параметр марки кабеля
    ///   (ADSK_Марка кабеля и т.п.), иначе в пару «марка+сечение» (TSL_/ADSK_ Марка проводника
    ///   и Количество жил и сечение проводника); прочерки таблицы НЕ пишутся. Записываем только
    ///   если параметр есть у цепи и не readonly. Возвращает [число токов, число кабелей].
    /// </summary>
    public static int[] WriteBack(Document doc, IEnumerable<EomCircuit> circuits, List<string>? notes)
    {
        int nIn = 0, nCable = 0; bool anyCableParam = false;
        foreach (var c in circuits)
        {
            // Circuits without an ElementId tag, or whose element has since been deleted, are
            // skipped without being counted.
            if (c.Tag is not ElementId id) continue;
            var e = doc.GetElement(id); if (e == null) continue;
            if (c.In > 0)
            {
                try
                {
                    var p = e.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM);
                    if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                    {
                        // The breaker rating is in amperes and is converted to internal units
                        // before Set; only successful writes are counted.
                        double a = UnitUtils.ConvertToInternalUnits(c.In, UnitTypeId.Amperes);
                        if (p.Set(a)) nIn++;
                    }
                }
                catch { }
            }
            // КАБЕЛЬ из таблицы «Кабель»: сначала параметр
            // «марка кабеля» (напр. АХПВнг(А)-LS), иначе — раздельные имена; пусто → НЕ пишем
            if (!string.IsNullOrEmpty(c.Cable) && c.Cable != "—")
            {
                bool done = false;
                foreach (var pn in CableParamNames)
                    if (MepUtil.SetText(e, pn, c.Cable)) { done = true; break; }
                if (!done)
                    foreach (var pp in CableSplitParamNames)        // марка + сечение
                        if (MepUtil.FindParam(e, pp[0]) != null && MepUtil.FindParam(e, pp[1]) != null)
                        { bool a = MepUtil.SetText(e, pp[0], c.CableMark); bool b = MepUtil.SetText(e, pp[1], c.CableSize); if (a | b) { done = true; break; } }
                // anyCableParam is set when no cable parameter could be written on some circuit;
                // it adds one note for the whole run rather than one per circuit.
                if (done) nCable++; else anyCableParam = true;
            }
        }
        if (anyCableParam && notes != null) notes.Add(Lang.Pick($"Занжирларда кабель маркаси параметри ({CableParamNames[0]} ва ҳ.к.) топилмади — кабель фақат жадвал ва Excel'да.", $"У цепей нет параметра марки кабеля ({CableParamNames[0]} и т.п.) — кабель только в таблице и Excel."));
        return new[] { nIn, nCable };
    }
}
