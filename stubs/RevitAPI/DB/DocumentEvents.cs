// Stand-in for Revit's API (Autodesk.Revit.DB.Events document events): Revit is a host program and is not rebuilt here.
// The host raises DocumentOpened when it opens a model (StandIn.Host.Open).
using System;

namespace Autodesk.Revit.DB.Events
{
    public enum RevitAPIEventStatus { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public class DocumentOpenedEventArgs : EventArgs
    {
        public DocumentOpenedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
        public RevitAPIEventStatus Status => RevitAPIEventStatus.Succeeded;
    }
}
