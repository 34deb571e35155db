/*
 * Three Revit commands reuse FundamentArmaturaCommand, each changing one overridden property: a
 * slab flag or a foundation mode.
 */
using Autodesk.Revit.Attributes;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Armaturalash;

/// <summary>
/// Manual mode means Revit opens no transaction for the command, so model changes need one started
/// explicitly.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class PlitaArmaturaCommand : FundamentArmaturaCommand
{
    /// <summary>
    /// Unlike the other two, this command leaves Rejim unchanged.
    /// </summary>
    protected override bool SlabMode => true;
}

[Transaction(TransactionMode.Manual)]
public class LentaFundamentArmaturaCommand : FundamentArmaturaCommand
{
    protected override FundamentRejim Rejim => FundamentRejim.Lenta;
}

[Transaction(TransactionMode.Manual)]
public class UstunliFundamentArmaturaCommand : FundamentArmaturaCommand
{
    protected override FundamentRejim Rejim => FundamentRejim.Ustunli;
}
