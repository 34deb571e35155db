using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace PelraRel.Core.Ai
{
    /// <summary>
    /// Collects the warnings Revit raises while a plan runs (FailuresProcessing) and removes them, so
    /// the plan goes on; Report lists each warning text once.
    /// </summary>
    internal sealed class AiWarningCollector
    {
        private readonly List<string> _texts = new List<string>();

        public void Handle(object sender, FailuresProcessingEventArgs e)
        {
            var fa = e.GetFailuresAccessor();
            foreach (var m in fa.GetFailureMessages())
            {
                if (m.GetSeverity() != FailureSeverity.Warning) continue;
                lock (_texts) _texts.Add(m.GetDescriptionText());
                fa.DeleteWarning(m);
            }
        }

        public IEnumerable<string> Report()
        {
            lock (_texts) return _texts.Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().ToList();
        }
    }

    /// <summary>Deletes the "same mark" warnings that copied or numbered elements raise.</summary>
    internal sealed class DuplicateMarkSwallower : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            foreach (var m in accessor.GetFailureMessages())
                if (m.GetSeverity() == FailureSeverity.Warning && m.GetFailureDefinitionId() == BuiltInFailures.GeneralFailures.DuplicateValue)
                    accessor.DeleteWarning(m);
            return FailureProcessingResult.Continue;
        }
    }

    /// <summary>Deletes every warning of a transaction and counts them, so the action can say how many there were.</summary>
    internal sealed class QuietWarnings : IFailuresPreprocessor
    {
        public int Count { get; private set; }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            foreach (var m in accessor.GetFailureMessages())
            {
                if (m.GetSeverity() != FailureSeverity.Warning) continue;
                Count++;
                accessor.DeleteWarning(m);
            }
            return FailureProcessingResult.Continue;
        }
    }

    /// <summary>Finds the PelraRel ribbon command of a class, so the AI can open its window (PostCommand).</summary>
    internal static class AiCommands
    {
        public static RevitCommandId Find(UIApplication app, string commandClass, out string reason)
        {
            reason = null;
            if (string.IsNullOrWhiteSpace(commandClass) || !commandClass.StartsWith("PelraRel.", StringComparison.Ordinal))
            {
                reason = "Фақат PelraRel буйруқлари очилади: «" + commandClass + "»";
                return null;
            }
            foreach (RibbonPanel panel in app.GetRibbonPanels(RibbonManager.TabName))
                foreach (RibbonItem item in panel.GetItems())
                {
                    var buttons = item is PulldownButton pd ? pd.GetItems().Cast<RibbonItem>() : new[] { item };
                    foreach (var b in buttons.OfType<PushButton>())
                        if (b.ClassName == commandClass)
                        {
                            var id = RevitCommandId.LookupCommandId("CustomCtrl_%CustomCtrl_%" + RibbonManager.TabName + "%" + panel.Name + "%" + b.Name);
                            if (id != null) return id;
                        }
                }
            reason = "«" + commandClass + "» буйруғи лентада топилмади.";
            return null;
        }
    }
}
