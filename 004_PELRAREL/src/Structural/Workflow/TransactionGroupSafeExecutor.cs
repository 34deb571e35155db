using System;
using Autodesk.Revit.DB;

namespace PELRAREL.Structural.Workflow;

public sealed class TransactionGroupSafeExecutor
{
    private readonly Document _doc;

    public TransactionGroupSafeExecutor(Document doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
    }

    /// <summary>
    /// The body's transactions are assimilated into one undo step on success. On an exception they
    /// are all rolled back and the exception is rethrown.
    /// </summary>
    public T Execute<T>(string name, Func<T> body)
    {
        using var group = new TransactionGroup(_doc, name);
        group.Start();
        try
        {
            var result = body();
            group.Assimilate();
            return result;
        }
        catch
        {
            group.RollBack();
            throw;
        }
    }
}
