// Stand-in for Revit's API (Autodesk.Revit.DB worksets): Revit is a host program and is not rebuilt here.
// A workshared document keeps its worksets as the model or Workset.Create gives them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// In this stub every workset is open, editable and visible by default, while Revit reports
    /// each workset's real state.
    /// </summary>
    public enum WorksetKind { OtherWorkset = 0, UserWorkset = 1, FamilyWorkset = 2, StandardWorkset = 3, ViewWorkset = 4 }

    public class Workset
    {
        internal Workset(WorksetId id, string name, WorksetKind kind) { Id = id; Name = name; Kind = kind; }
        public WorksetId Id { get; }
        public string Name { get; internal set; }
        public WorksetKind Kind { get; }
        public Guid UniqueId { get; } = Guid.NewGuid();
        public bool IsOpen => true;
        public bool IsEditable => true;
        public bool IsVisibleByDefault => true;

        public static Workset Create(Document document, string name)
        {
            if (!document.IsWorkshared) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not workshared.");
            // Revit also rejects a name that is not unique in the document; this stub does not
            // check names.
            var ws = new Workset(new WorksetId(document.WorksetList.Count == 0 ? 1 : document.WorksetList.Max(w => w.Id.IntegerValue) + 1), name, WorksetKind.UserWorkset);
            document.WorksetList.Add(ws);
            return ws;
        }
    }

    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private IEnumerable<Workset> _items;
        public FilteredWorksetCollector(Document document) { _items = document.WorksetList.ToList(); }
        public FilteredWorksetCollector OfKind(WorksetKind kind) { _items = _items.Where(w => w.Kind == kind).ToList(); return this; }
        public IList<Workset> ToWorksets() => _items.ToList();
        public ICollection<WorksetId> ToWorksetIds() => _items.Select(w => w.Id).ToList();
        public Workset FirstWorkset() => _items.FirstOrDefault();
        public IEnumerator<Workset> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Document
    {
        internal readonly List<Workset> WorksetList = new List<Workset>();
    }
}
