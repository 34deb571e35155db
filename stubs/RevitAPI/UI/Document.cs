// Stand-in for Revit's API (Autodesk.Revit.UI.UIDocument and Selection): Revit is a host program and is not rebuilt here.
// Picks take what the host preselected (StandIn.Host.Picks); with nothing queued they throw
// OperationCanceledException, as Revit does when the user presses Esc.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// The selection lives in StandIn.Host per document. ShowElements and RefreshActiveView do
    /// nothing, GetOpenUIViews lists only the active view, and SaveAndClose returns true without
    /// saving or closing.
    /// </summary>
    public class UIDocument
    {
        public UIDocument(Document doc) { Document = doc; }
        public Document Document { get; }
        public Selection.Selection Selection => new Selection.Selection(Document);
        public UIApplication Application => StandIn.Host.UIApplication;
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        public View ActiveGraphicalView => Document.ActiveView;
        public void ShowElements(ElementId id) { }
        public void ShowElements(ICollection<ElementId> ids) { }
        public void ShowElements(Element e) { }
        public void RefreshActiveView() { }
        public void RequestViewChange(View view) => Document.ActiveView = view;
        public IList<UIView> GetOpenUIViews() => new List<UIView> { new UIView(Document.ActiveView) };
        public bool SaveAndClose() => true;
    }

    public class UIView
    {
        internal UIView(View v) { ViewId = v?.Id ?? ElementId.InvalidElementId; }
        public ElementId ViewId { get; }
        public void ZoomToFit() { }
        public void ZoomAndCenterRectangle(XYZ a, XYZ b) { }
        public IList<XYZ> GetZoomCorners() => new List<XYZ> { XYZ.Zero, new XYZ(1, 1, 0) };
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }
    public enum ObjectSnapTypes { None = 0, Endpoints = 1, Midpoints = 2, Nearest = 4, WorkPlaneGrid = 8, Intersections = 16, Centers = 32, Perpendicular = 64, Tangents = 128, Quadrants = 256, Points = 512, CodeBasedSnaps = 1024 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        private readonly Document _doc;
        internal Selection(Document doc) { _doc = doc; }

        public ICollection<ElementId> GetElementIds() => StandIn.Host.SelectedIds(_doc).ToList();
        public void SetElementIds(ICollection<ElementId> ids) => StandIn.Host.SetSelectedIds(_doc, ids);
        public IList<Reference> GetReferences() => GetElementIds().Select(id => new Reference(_doc.GetElement(id))).ToList();

        public Reference PickObject(ObjectType type) => PickObject(type, null, null);
        public Reference PickObject(ObjectType type, string prompt) => PickObject(type, null, prompt);
        public Reference PickObject(ObjectType type, ISelectionFilter filter) => PickObject(type, filter, null);
        public Reference PickObject(ObjectType type, ISelectionFilter filter, string prompt)
        {
            var picks = PickObjects(type, filter, prompt);
            // Only the first element of the queued list is returned; the rest of that list is
            // dropped.
            return picks[0];
        }

        public IList<Reference> PickObjects(ObjectType type) => PickObjects(type, null, null);
        public IList<Reference> PickObjects(ObjectType type, string prompt) => PickObjects(type, null, prompt);
        public IList<Reference> PickObjects(ObjectType type, ISelectionFilter filter) => PickObjects(type, filter, null);
        public IList<Reference> PickObjects(ObjectType type, ISelectionFilter filter, string prompt, IList<Reference> preSelected) => PickObjects(type, filter, prompt);
        public IList<Reference> PickObjects(ObjectType type, ISelectionFilter filter, string prompt)
        {
            var refs = StandIn.Host.TakePicks(_doc)
                .Select(id => _doc.GetElement(id)).Where(e => e != null && (filter == null || filter.AllowElement(e)))
                .Select(e => new Reference(e)).ToList();
            // Revit throws this when the user presses Esc. Here it is thrown when no queued
            // element survives lookup and the filter, so a list of missing or rejected ids also
            // reads as a cancel.
            if (refs.Count == 0) throw new Exceptions.OperationCanceledException();
            return refs;
        }

        public IList<Element> PickElementsByRectangle() => PickElementsByRectangle(null, null);
        public IList<Element> PickElementsByRectangle(string prompt) => PickElementsByRectangle(null, prompt);
        public IList<Element> PickElementsByRectangle(ISelectionFilter filter) => PickElementsByRectangle(filter, null);
        public IList<Element> PickElementsByRectangle(ISelectionFilter filter, string prompt)
            => PickObjects(ObjectType.Element, filter, prompt).Select(r => _doc.GetElement(r.ElementId)).ToList();

        public XYZ PickPoint() => PickPoint(ObjectSnapTypes.None, null);
        public XYZ PickPoint(string prompt) => PickPoint(ObjectSnapTypes.None, prompt);
        public XYZ PickPoint(ObjectSnapTypes snap, string prompt)
        {
            var p = StandIn.Host.TakePoint();
            if (p == null) throw new Exceptions.OperationCanceledException();
            return p;
        }
    }
}
