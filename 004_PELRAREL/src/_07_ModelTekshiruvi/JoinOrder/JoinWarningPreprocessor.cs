using Autodesk.Revit.DB;

namespace PelraRel._07_ModelTekshiruvi.JoinOrder;

/// <summary>
/// Бирлаштириш пайтидаги Revit огоҳлантиришларини ("elements cannot be joined", "switch join")
/// ўчиради, шунда транзакция фойдаланувчи диалогисиз якунланади. Хатолар ўзгармайди.
/// </summary>
public class JoinWarningPreprocessor : IFailuresPreprocessor
{
    public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
    {
        foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages(FailureSeverity.Warning))
            failuresAccessor.DeleteWarning(failure);
        return FailureProcessingResult.Continue;
    }
}
