// Stand-in for Revit's API (Autodesk.Revit.DB failures): Revit is a host program and is not rebuilt here.
// The stand-in posts no failures of its own, so a preprocessor set on a transaction is kept but finds nothing to handle.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }
    public enum FailureProcessingResult { Continue = 0, ProceedWithRollBack = 1, ProceedWithCommit = 2, WaitForUserInput = 3 }
    public enum FailureResolutionType { Invalid = -1, Default = 0, DeleteElements = 1, UnlockConstraints = 2, SkipElements = 3 }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureHandlingOptions
    {
        private IFailuresPreprocessor _preprocessor;
        private bool _clearAfterRollback;
        private bool _delayedMiniWarnings;
        private bool _forcedModalHandling = true;

        public IFailuresPreprocessor GetFailuresPreprocessor() => _preprocessor;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { _preprocessor = preprocessor; return this; }
        public bool GetClearAfterRollback() => _clearAfterRollback;
        public FailureHandlingOptions SetClearAfterRollback(bool value) { _clearAfterRollback = value; return this; }
        public bool GetDelayedMiniWarnings() => _delayedMiniWarnings;
        public FailureHandlingOptions SetDelayedMiniWarnings(bool value) { _delayedMiniWarnings = value; return this; }
        public bool GetForcedModalHandling() => _forcedModalHandling;
        public FailureHandlingOptions SetForcedModalHandling(bool value) { _forcedModalHandling = value; return this; }
    }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is FailureDefinitionId o && o.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(FailureDefinitionId a, FailureDefinitionId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(FailureDefinitionId a, FailureDefinitionId b) => !(a == b);
    }

    /// <summary>The failure definitions of Revit the code compares with; the stand-in raises them where it checks the same thing.</summary>
    public static class BuiltInFailures
    {
        public static class GeneralFailures
        {
            public static readonly FailureDefinitionId DuplicateValue = new FailureDefinitionId(new Guid("b4176cef-6086-45a8-a066-c3fd424c9412"));
        }

        public static class OverlapFailures
        {
            public static readonly FailureDefinitionId FloorsOverlap = new FailureDefinitionId(new Guid("2b2ff2c4-6e0e-4b2f-8a8a-3f2f6d1a1a01"));
            public static readonly FailureDefinitionId WallsOverlap = new FailureDefinitionId(new Guid("2b2ff2c4-6e0e-4b2f-8a8a-3f2f6d1a1a02"));
        }
    }

    public class FailureMessage
    {
        private readonly List<ElementId> _failing = new List<ElementId>();

        public FailureMessage(FailureDefinitionId id) { Id = id; }
        public FailureDefinitionId Id { get; }
        public FailureSeverity Severity { get; set; } = FailureSeverity.Warning;
        public string Description { get; set; } = "";

        public FailureDefinitionId GetFailureDefinitionId() => Id;
        public FailureSeverity GetSeverity() => Severity;
        public string GetDescriptionText() => Description;
        public ICollection<ElementId> GetFailingElements() => _failing.ToList();
        public ICollection<ElementId> GetAdditionalElements() => new List<ElementId>();
        public FailureMessage SetFailingElements(ICollection<ElementId> ids) { _failing.Clear(); _failing.AddRange(ids); return this; }
        public FailureMessage SetFailingElement(ElementId id) { _failing.Clear(); _failing.Add(id); return this; }
    }

    public class FailureMessageAccessor
    {
        private readonly FailureMessage _message;
        internal FailureMessageAccessor(FailureMessage message) { _message = message; }
        public FailureSeverity GetSeverity() => _message.Severity;
        public string GetDescriptionText() => _message.Description;
        public FailureDefinitionId GetFailureDefinitionId() => _message.Id;
        public ICollection<ElementId> GetFailingElementIds() => _message.GetFailingElements();
        public ICollection<ElementId> GetAdditionalElementIds() => new List<ElementId>();
        public bool HasResolutions() => false;
        public bool HasResolutionOfType(FailureResolutionType type) => false;
        public string GetDefaultResolutionCaption() => "";
        public void SetCurrentResolutionType(FailureResolutionType type) { }
        internal FailureMessage Message => _message;
    }

    public class FailuresAccessor
    {
        private readonly List<FailureMessage> _messages;
        private readonly Document _doc;
        private readonly string _transactionName;

        /// <summary>Stand-in: the failures of a commit in <paramref name="doc"/>.</summary>
        public FailuresAccessor(Document doc, string transactionName, IEnumerable<FailureMessage> messages)
        {
            _doc = doc;
            _transactionName = transactionName ?? "";
            _messages = new List<FailureMessage>(messages ?? Enumerable.Empty<FailureMessage>());
        }

        public Document GetDocument() => _doc;
        public string GetTransactionName() => _transactionName;
        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.Select(m => new FailureMessageAccessor(m)).ToList();
        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) =>
            _messages.Where(m => m.Severity == severity).Select(m => new FailureMessageAccessor(m)).ToList();
        public FailureSeverity GetSeverity() => _messages.Count == 0 ? FailureSeverity.None : _messages.Max(m => m.Severity);
        public void DeleteWarning(FailureMessageAccessor failure) { if (failure != null) _messages.Remove(failure.Message); }
        public ICollection<ElementId> DeleteElements(IList<ElementId> idsToDelete) => _doc.Delete(idsToDelete.ToList());
        public void DeleteAllWarnings() => _messages.RemoveAll(m => m.Severity == FailureSeverity.Warning);
        public void ResolveFailure(FailureMessageAccessor failure) { if (failure != null) _messages.Remove(failure.Message); }
        public void ResolveFailures(IList<FailureMessageAccessor> failures) { foreach (var f in failures) ResolveFailure(f); }
        public bool IsTransactionBeingCommitted() => true;
        public FailureHandlingOptions GetFailureHandlingOptions() => new FailureHandlingOptions();
        public void SetFailureHandlingOptions(FailureHandlingOptions options) { }
        public TransactionStatus RollBackPendingTransaction() => TransactionStatus.RolledBack;
        public bool IsValidObject => true;
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class FailuresProcessingEventArgs : EventArgs
    {
        private readonly FailuresAccessor _accessor;
        private FailureProcessingResult _result = FailureProcessingResult.Continue;

        public FailuresProcessingEventArgs(FailuresAccessor accessor) { _accessor = accessor; }
        public FailuresAccessor GetFailuresAccessor() => _accessor;
        public FailureProcessingResult GetProcessingResult() => _result;
        public void SetProcessingResult(FailureProcessingResult result) => _result = result;
    }

}
