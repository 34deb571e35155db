using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel;

/// <summary>
/// ОВ/ВК/ЭОМ/СС альбомларидан (DWG) Revit модели қуриш — ҳар бўлим учун алоҳида буюм.
/// Ҳозирча фақат «ишланмоқда» деган хабар кўрсатилади.
/// </summary>
public abstract class DwgMepModelCommandBase : IExternalCommand {
    /// <summary>
    /// Section is shown in the Uzbek texts and SectionRu in the Russian texts.
    /// </summary>
    protected abstract string Section { get; }      // "ОВ" | "ВК" | "ЭОМ" | "СС"
    protected abstract string SectionRu { get; }    // "ОВ" | "ВК" | "ЭОМ" | "СС"

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
        // The license is checked even though nothing is built yet, so the button behaves like the
        // other licensed commands.
        if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
        // Lang.Pick gets the Uzbek text first and the Russian text second; both use the section
        // code, so subclasses must give both properties.
        LTaskDialog.Show(Lang.Pick($"PelraRel — DWG'дан {Section} модел", $"PelraRel — {SectionRu} модель из DWG"),
                         Lang.Pick($"{Section} альбомидан (DWG) модел қуриш ишланмоқда — кейинги версияларда қўшилади.",
                                   $"Построение модели по альбому {SectionRu} (DWG) в разработке — будет добавлено в следующих версиях."));
        // Cancelled is returned so that nothing is recorded as done while only the in-development
        // notice is shown.
        return Result.Cancelled;
    }
}

/// <summary>Кнопка «ОВ / модел» — <see cref="DwgMepModelCommandBase"/>.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class DwgOvModelCommand : DwgMepModelCommandBase {
    protected override string Section => "ОВ";
    protected override string SectionRu => "ОВ";
}

/// <summary>Кнопка «ВК / модел» — <see cref="DwgMepModelCommandBase"/>.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class DwgVkModelCommand : DwgMepModelCommandBase {
    protected override string Section => "ВК";
    protected override string SectionRu => "ВК";
}

/// <summary>Кнопка «ЭОМ / модел» — <see cref="DwgMepModelCommandBase"/>.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class DwgEomModelCommand : DwgMepModelCommandBase {
    protected override string Section => "ЭОМ";
    protected override string SectionRu => "ЭОМ";
}

/// <summary>Кнопка «СС / модел» — <see cref="DwgMepModelCommandBase"/>.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class DwgSsModelCommand : DwgMepModelCommandBase {
    protected override string Section => "СС";
    protected override string SectionRu => "СС";
}
