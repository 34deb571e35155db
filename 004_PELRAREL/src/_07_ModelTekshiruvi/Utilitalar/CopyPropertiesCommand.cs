/*
 * Copies chosen parameter values from one picked source element onto other picked elements.
 * Execute runs the sequence: pick the source, gather its writable parameters that have values, let
 * the user tick names in AskParams, then pick the targets. Run writes the values in one
 * transaction and reports counts. Ticked names are kept in static state, so the next run
 * pre-checks the same parameters. Cancelling any pick throws Revit's OperationCanceledException,
 * which Execute turns into Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelraRel.Core;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using PelraRel.Core.Licensing;
using PelraRel.Core.UI;

namespace PelraRel._07_ModelTekshiruvi.Utilitalar;

/// <summary>
///     Копирование свойств (Copy Properties): выбранные (checkbox) параметры одного
///     элемента-образца записываются в другие элементы.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class CopyPropertiesCommand : IExternalCommand
{
    private static string Title => Lang.Pick("PelraRel — Хоссаларни нусхалаш", "PelraRel — Копирование свойств");

    /// <summary>
    /// Shared across invocations for the life of the add-in. It is replaced inside the confirm
    /// callback and only ever read to pre-check list items.
    /// </summary>
    private static HashSet<string> _lastChecked = new();

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
        var uiDoc = commandData.Application.ActiveUIDocument;
        var doc = uiDoc.Document;
        try
        {
            // Esc during the pick raises OperationCanceledException, caught below as Cancelled.
            var src = doc.GetElement(uiDoc.Selection.PickObject(ObjectType.Element, new ModelElementFilter(), Lang.Pick("Намуна элементни танланг", "Выберите элемент-образец")));
            if (src == null) return Result.Cancelled;

            // Only writable parameters with a value and Double, Integer or String storage are
            // offered. GroupBy keeps the first parameter of each duplicate name, so the list holds
            // unique names sorted alphabetically.
            var pars = src.Parameters.Cast<Parameter>()
                .Where(p => p != null && p.Definition != null && !p.IsReadOnly && p.HasValue
                            && p.StorageType != StorageType.None && p.StorageType != StorageType.ElementId)
                .GroupBy(p => p.Definition.Name).Select(g => g.First()).OrderBy(p => p.Definition.Name).ToList();
            if (pars.Count == 0)
            {
                LTaskDialog.Show(Title, Lang.Pick("Намунада нусхаланадиган параметр йўқ.", "У образца нет копируемых параметров."));
                return Result.Cancelled;
            }

            var chosen = AskParams(pars);
            if (chosen == null || chosen.Count == 0) return Result.Cancelled;

            // The source itself and unresolved references are dropped; if nothing else remains,
            // the command cancels.
            var targets = uiDoc.Selection.PickObjects(ObjectType.Element, new ModelElementFilter(), Lang.Pick("Қийматлар ёзиладиган элементларни танланг ва «Готово» ни босинг", "Выберите элементы для записи значений и нажмите «Готово»"))
                .Select(r => doc.GetElement(r)).Where(e => e != null && e.Id != src.Id).ToList();
            if (targets.Count == 0) return Result.Cancelled;
            return Run(doc, src, chosen, targets);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex)
        {
            ErrorReporter.Show(Title, ex);
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    /// Each target × name pair counts once as written or skipped. Example: 3 targets and 2 names,
    /// where one target lacks one name, give ok 5 and skip 1.
    /// </summary>
    internal static Result Run(Document doc, Element src, List<string> chosen, List<Element> targets)
    {
        int ok = 0, skip = 0;
        using (var tx = new Transaction(doc, "PelraRel: Хоссаларни нусхалаш"))
        {
            tx.Start();
            foreach (var t in targets)
            foreach (var name in chosen)
            {
                var sp = src.LookupParameter(name);
                var tp = t.LookupParameter(name);
                // Parameters are matched by name only, so a same-named parameter with different
                // storage is skipped rather than converted.
                if (sp == null || tp == null || tp.IsReadOnly || tp.StorageType != sp.StorageType) { skip++; continue; }
                try
                {
                    switch (sp.StorageType)
                    {
                        case StorageType.Double: tp.Set(sp.AsDouble()); break;
                        case StorageType.Integer: tp.Set(sp.AsInteger()); break;
                        // A null string is written as an empty string.
                        case StorageType.String: tp.Set(sp.AsString() ?? ""); break;
                    }
                    ok++;
                }
                catch { skip++; }
            }
            // The transaction is committed even when every pair was skipped.
            tx.Commit();
        }

        // The skipped count is shown only when it is non-zero.
        LTaskDialog.Show(Title, Lang.Pick("Ёзилган қийматлар: ", "Записано значений: ") + ok + Lang.Pick(" (", " (") + targets.Count + Lang.Pick(" та элемент)", " элем.)") + (skip > 0 ? Lang.Pick("\nЁзилмади (параметр йўқ ёки фақат ўқиш учун): ", "\nНе записано (нет параметра или только чтение): ") + skip : ""));
        return Result.Succeeded;
    }

    /// <summary>
    /// Returns the ticked names, or null when the form does not close with OK.
    /// </summary>
    private static List<string> AskParams(List<Parameter> pars)
    {
        using var f = new PelrarelForm();
        var panel = UiKit.SetupForm(f, Title, 420);
        panel.Controls.Add(UiKit.Hint(Lang.Pick("Нусхаланадиган параметрларни белгиланг:", "Отметьте параметры для копирования:"), 440));
        var list = new CheckedListBox { Width = 400, Height = 360, CheckOnClick = true };
        foreach (var p in pars)
        {
            var val = "";
            // If formatting a value throws, the item shows the name alone.
            try { val = p.AsValueString() ?? p.AsString() ?? ""; } catch { }
            list.Items.Add(new Item(p.Definition.Name, val), _lastChecked.Contains(p.Definition.Name));
        }
        panel.Controls.Add(list);

        List<string> result = null;
        UiKit.Buttons(f, panel, Lang.Pick("Давом этиш", "Далее"), () =>
        {
            result = list.CheckedItems.Cast<Item>().Select(i => i.Name).ToList();
            // When nothing is ticked, the callback throws FormatException instead of returning
            // true, and _lastChecked stays unchanged.
            if (result.Count == 0) throw new FormatException(Lang.Pick("Камида битта параметрни белгиланг.", "Отметьте хотя бы один параметр."));
            _lastChecked = new HashSet<string>(result);
            return true;
        }, 400);
        return RevitOwner.Show(f) == DialogResult.OK ? result : null;
    }

    private sealed class Item
    {
        public Item(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }

        /// <summary>
        /// CheckedListBox displays ToString, so each row reads "Name  =  Value", or just the name
        /// when the value is empty.
        /// </summary>
        public override string ToString() => string.IsNullOrEmpty(Value) ? Name : Name + "  =  " + Value;
    }
}
