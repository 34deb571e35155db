/*
 * Plugs foundation-only calculation into HisobCommandBase: the report type is Fundament, only
 * elements HisobRevit.IsFoundation accepts are kept, and each row comes from
 * HisobRevit.Foundation.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;

namespace PELRAREL.Structural.Hisob;

/// <summary>
/// Fundament hisobi — mustaqil buyruq. Faqat fundament elementlari.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class FundamentHisobiCommand : HisobCommandBase
{
    protected override HisobTuri Turi => HisobTuri.Fundament;
    protected override bool Accept(Element e) => HisobRevit.IsFoundation(e);
    protected override HisobRow Calculate(HisobRevit lira, Element e)
        => lira.Foundation(e);
}
