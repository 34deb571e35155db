// Stand-in for Revit's API (Autodesk.Revit.DB.Document): Revit is a host program and is not rebuilt here.
// The document holds its elements in memory: creation calls add them, Delete removes them, and every change is
// recorded so a rolled-back transaction undoes it and the registered updaters see it (UpdaterRegistry.RunPending).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document : IDisposable
    {
        private readonly List<Element> _elements = new List<Element>();
        private readonly Dictionary<long, Element> _byId = new Dictionary<long, Element>();
        private long _nextId = 100001;
        private readonly List<Action> _undo = new List<Action>();

        // Changes since the updaters last ran (see UpdaterRegistry.RunPending).
        internal readonly HashSet<ElementId> AddedIds = new HashSet<ElementId>();
        internal readonly HashSet<ElementId> ModifiedIds = new HashSet<ElementId>();
        internal readonly HashSet<ElementId> GeometryIds = new HashSet<ElementId>();
        internal readonly HashSet<ElementId> DeletedIds = new HashSet<ElementId>();

        internal Transaction OpenTransaction;
        internal int OpenScopes;

        public Document(string title)
        {
            Title = title ?? "";
            Settings = new Settings(this);
            Create = new Autodesk.Revit.Creation.Document(this);
            ProjectInformation = new ProjectInfo { Name = "Project Information" };
            AddElement(ProjectInformation);
        }

        public string Title { get; set; }
        public string PathName { get; set; } = "";
        public bool IsFamilyDocument { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsLinked { get; set; }
        public bool IsModifiable => OpenTransaction != null;
        public bool IsModified { get; set; }
        public bool IsValidObject => true;
        public View ActiveView { get; set; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; set; } = Autodesk.Revit.ApplicationServices.Application.Default;
        public Settings Settings { get; }
        public Autodesk.Revit.Creation.Document Create { get; }
        public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate => IsFamilyDocument ? new Autodesk.Revit.Creation.FamilyItemFactory(this) : null;

        /// <summary>Opens a loaded family for editing: a family document the family owns.</summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (loadedFamily == null || !loadedFamily.IsEditable)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family cannot be edited.");
            return new Document(loadedFamily.Name) { IsFamilyDocument = true, OwnerFamily = loadedFamily, Application = Application };
        }
        public ProjectInfo ProjectInformation { get; }
        public Family OwnerFamily { get; set; }
        /// <summary>Stand-in: the shared coordinates' placement; identity unless the model gives one.</summary>
        public ProjectLocation ActiveProjectLocation { get; set; } = new ProjectLocation();

        /// <summary>Stand-in: every element the document holds, in the order they came.</summary>
        public IReadOnlyList<Element> Elements => _elements;

        /// <summary>Stand-in: adds an element with a new id, as Revit's creation calls do.</summary>
        public T AddElement<T>(T element) where T : Element => AddElement(element, null);

        /// <summary>Stand-in: adds an element under the given id (a model file's), or a new one.</summary>
        public T AddElement<T>(T element, long? id) where T : Element
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            long value = id ?? _nextId++;
            if (value >= _nextId) _nextId = value + 1;
            if (_byId.ContainsKey(value))
                throw new Autodesk.Revit.Exceptions.ArgumentException("An element with id " + value + " is already in the document.");
            element.Id = new ElementId(value);
            if (string.IsNullOrEmpty(element.UniqueId))
                element.UniqueId = Guid.NewGuid().ToString() + "-" + value.ToString("x8");
            element.Document = this;
            if (element.Category == null) element.Category = Category.Default(this, element);
            _elements.Add(element);
            _byId[value] = element;
            _bindings?.Apply(element);
            RecordUndo(() => Remove(element));
            AddedIds.Add(element.Id);
            IsModified = true;
            return element;
        }

        internal bool Holds(Element e) => e.Id != null && _byId.TryGetValue(e.Id.Value, out Element held) && ReferenceEquals(held, e);

        public Element GetElement(ElementId id)
        {
            if (id == null) return null;
            _byId.TryGetValue(id.Value, out Element e);
            return e;
        }

        public Element GetElement(string uniqueId) =>
            string.IsNullOrEmpty(uniqueId) ? null : _elements.FirstOrDefault(e => e.UniqueId == uniqueId);

        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        /// <summary>Deletes the element and what only lives with it (elements it owns in a view, elements it hosts).</summary>
        /// <summary>
        /// Revit reads the .rfa file; the stand-in cannot, so it adds a family named after the file
        /// with one type of the same name. False when the file is missing or the family is loaded.
        /// </summary>
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            if (!System.IO.File.Exists(filename)) return false;
            string name = System.IO.Path.GetFileNameWithoutExtension(filename);
            if (Elements.OfType<Family>().Any(f => f.Name == name)) return false;
            family = AddElement(new Family { Name = name });
            AddElement(new FamilySymbol { Name = name, Family = family });
            return true;
        }

        /// <summary>
        /// As LoadFamily(filename, out family); a family of that name already loaded is reloaded when the options say
        /// to overwrite it (the stand-in keeps its types), and returned.
        /// </summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            family = null;
            if (!System.IO.File.Exists(filename)) return false;
            string name = System.IO.Path.GetFileNameWithoutExtension(filename);
            Family loaded = Elements.OfType<Family>().FirstOrDefault(f => f.Name == name);
            if (loaded == null) return LoadFamily(filename, out family);
            bool inUse = Elements.OfType<FamilyInstance>().Any(i => i.Symbol?.Family == loaded);
            if (familyLoadOptions == null || !familyLoadOptions.OnFamilyFound(inUse, out _)) return false;
            family = loaded;
            loaded.Touch(false);
            return true;
        }

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            Element e = GetElement(elementId);
            if (e == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
            var gone = new List<ElementId>();
            DeleteWithDependents(e, gone);
            return gone;
        }

        /// <summary>
        /// Types, families and materials that nothing else in the model refers to (by its type, a parameter, its
        /// materials, or a used family type); an empty set of categories takes all.
        /// </summary>
        public ISet<ElementId> GetUnusedElements(ISet<ElementId> categories)
        {
            var used = new HashSet<ElementId>();
            foreach (Element e in _elements)
            {
                if (!(e is ElementType)) used.Add(e.GetTypeId());
                foreach (ElementId m in e.GetMaterialIds(false)) used.Add(m);
                foreach (Parameter p in e.GetOrderedParameters())
                    if (p.StorageType == StorageType.ElementId && p.AsElementId() != e.Id) used.Add(p.AsElementId());
            }
            foreach (FamilySymbol s in _elements.OfType<FamilySymbol>())
                if (used.Contains(s.Id) && s.Family != null) used.Add(s.Family.Id);
            return new HashSet<ElementId>(_elements
                .Where(e => e is ElementType || e is Family || e is Material)
                .Where(e => !used.Contains(e.Id))
                .Where(e => categories == null || categories.Count == 0 || (e.Category != null && categories.Contains(e.Category.Id)))
                .Select(e => e.Id));
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            if (elementIds.Any(id => GetElement(id) == null))
                throw new Autodesk.Revit.Exceptions.ArgumentException("One or more of the elements do not exist in the document.");
            var gone = new List<ElementId>();
            foreach (ElementId id in elementIds.ToList())
            {
                Element e = GetElement(id);
                if (e != null) DeleteWithDependents(e, gone);
            }
            return gone;
        }

        private void DeleteWithDependents(Element e, List<ElementId> gone)
        {
            if (!Holds(e)) return;
            Remove(e);
            gone.Add(e.Id);
            RecordUndo(() => Restore(e));
            AddedIds.Remove(e.Id);
            ModifiedIds.Remove(e.Id);
            DeletedIds.Add(e.Id);
            IsModified = true;
            foreach (Element d in _elements.Where(x => x.OwnerViewId == e.Id || (x is FamilyInstance fi && fi.Host == e)
                || (x is Part pt && (pt.Maker == e || pt.Sources.Contains(e.Id))) || (x is PartMaker pm && pm.Sources.Contains(e.Id))).ToList())
                DeleteWithDependents(d, gone);
        }

        private void Remove(Element e)
        {
            _elements.Remove(e);
            _byId.Remove(e.Id.Value);
        }

        private void Restore(Element e)
        {
            _elements.Add(e);
            _byId[e.Id.Value] = e;
            DeletedIds.Remove(e.Id);
        }

        /// <summary>Revit recomputes the model here; the stand-in holds no computed state.</summary>
        public void Regenerate() { }

        public bool Close() => Close(true);
        public bool Close(bool saveModified) { if (saveModified && IsModified) Save(); return true; }
        public void Save() { IsModified = false; }
        public void Save(SaveOptions options) => Save();
        public void SaveAs(string filepath) { PathName = filepath; Title = System.IO.Path.GetFileNameWithoutExtension(filepath); Save(); }
        public void SaveAs(string filepath, SaveAsOptions options) => SaveAs(filepath);

        public IList<FailureMessage> GetWarnings() => new List<FailureMessage>();

        public ElementId GetDefaultElementTypeId(ElementTypeGroup typeGroup) =>
            _elements.OfType<ElementType>().FirstOrDefault(t => ElementTypeGroups.Matches(typeGroup, t))?.Id ?? ElementId.InvalidElementId;

        public ElementId GetDefaultFamilyTypeId(ElementId familyCategoryId) =>
            _elements.OfType<FamilySymbol>().FirstOrDefault(t => t.Category?.Id == familyCategoryId)?.Id ?? ElementId.InvalidElementId;

        public PhaseArray Phases => new PhaseArray(_elements.OfType<Phase>());

        public Autodesk.Revit.DB.Architecture.Room GetRoomAtPoint(XYZ point) =>
            _elements.OfType<Autodesk.Revit.DB.Architecture.Room>().FirstOrDefault(r => r.Area > 0 && r.IsPointInRoom(point));

        public Autodesk.Revit.DB.Mechanical.Space GetSpaceAtPoint(XYZ point) =>
            _elements.OfType<Autodesk.Revit.DB.Mechanical.Space>().FirstOrDefault(s => s.Area > 0 && s.IsPointInSpace(point));

        public void Dispose() { }

        // ---- change records (undo log and updater triggers) ----

        /// <summary>Records how to undo a change while a transaction is open.</summary>
        internal void RecordUndo(Action undo)
        {
            if (OpenScopes > 0) _undo.Add(undo);
        }

        internal int UndoMark => _undo.Count;

        internal void UndoTo(int mark)
        {
            for (int i = _undo.Count - 1; i >= mark; i--)
            {
                try { _undo[i](); } catch { }
                _undo.RemoveAt(i);
            }
        }

        internal void ForgetUndo() { if (OpenScopes == 0) _undo.Clear(); }

        internal void MarkModified(ElementId id, bool geometry)
        {
            if (id == null || id == ElementId.InvalidElementId || !_byId.ContainsKey(id.Value)) return;
            IsModified = true;
            if (AddedIds.Contains(id)) return;
            ModifiedIds.Add(id);
            if (geometry) GeometryIds.Add(id);
        }

        internal void ClearChanges()
        {
            AddedIds.Clear();
            ModifiedIds.Clear();
            GeometryIds.Clear();
            DeletedIds.Clear();
        }

        public override string ToString() => Title;
    }

    /// <summary>Document.Settings: the categories of the document.</summary>
    public class Settings
    {
        internal Settings(Document doc) { Categories = new Categories(doc); }
        public Categories Categories { get; }
    }

    public class ProjectInfo : Element
    {
        public string Number { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string Address { get; set; } = "";
        public string Author { get; set; } = "";
        public string BuildingName { get; set; } = "";
        public string OrganizationName { get; set; } = "";
        public string IssueDate { get; set; } = "";
        public string Status { get; set; } = "";
    }

    public class SaveOptions { public bool Compact { get; set; } }
    public class SaveAsOptions { public bool OverwriteExistingFile { get; set; } public int MaximumBackups { get; set; } }

    public class ProjectLocation : Element
    {
        public ProjectLocation() { }
        public Transform TotalTransform { get; set; } = Transform.Identity;
        public Transform GetTotalTransform() => TotalTransform;
    }
}
