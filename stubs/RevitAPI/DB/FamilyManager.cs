// Stand-in for Revit's API (Autodesk.Revit.DB family editing: FamilyManager, FamilyParameter, loading a family document back
// into a project): Revit is a host program and is not rebuilt here. A family document opened by EditFamily starts with its
// family's parameters; loading it into a project replaces that family's parameters there when the load options allow.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FamilyParameter : APIObject
    {
        internal FamilyParameter(Definition definition, bool isInstance)
        {
            Definition = definition;
            IsInstance = isInstance;
        }

        public Definition Definition { get; }
        public bool IsInstance { get; }
        public bool IsShared => Definition is ExternalDefinition;
        public Guid GUID => (Definition as ExternalDefinition)?.GUID ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is not shared.");
    }

    public class FamilyParameterSet : IEnumerable
    {
        private readonly List<FamilyParameter> _items;
        internal FamilyParameterSet(IEnumerable<FamilyParameter> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class FamilyManager : APIObject
    {
        private readonly Document _document;
        internal readonly List<FamilyParameter> Items;

        internal FamilyManager(Document document, IEnumerable<FamilyParameter> parameters)
        {
            _document = document;
            Items = parameters.ToList();
        }

        public FamilyParameterSet Parameters => new FamilyParameterSet(Items);

        public FamilyParameter get_Parameter(string name) => Items.FirstOrDefault(p => p.Definition.Name == name);

        public FamilyParameter AddParameter(ExternalDefinition familyDefinition, ForgeTypeId groupTypeId, bool isInstance)
        {
            if (get_Parameter(familyDefinition.Name) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A parameter named " + familyDefinition.Name + " is already in the family.");
            var p = new FamilyParameter(familyDefinition, isInstance);
            Items.Add(p);
            _document.RecordUndo(() => Items.Remove(p));
            _document.IsModified = true;
            return p;
        }

        public void RemoveParameter(FamilyParameter familyParameter)
        {
            int i = Items.IndexOf(familyParameter);
            if (i < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter is not in the family.");
            Items.RemoveAt(i);
            _document.RecordUndo(() => Items.Insert(i, familyParameter));
            _document.IsModified = true;
        }
    }

    public partial class Document
    {
        private FamilyManager _familyManager;

        public FamilyManager FamilyManager => !IsFamilyDocument ? null
            : _familyManager ?? (_familyManager = new FamilyManager(this, OwnerFamily?.FamilyParameters ?? new List<FamilyParameter>()));

        /// <summary>Loads this family document into the project: its family, with the parameters edited here.</summary>
        public Family LoadFamily(Document targetDocument, IFamilyLoadOptions familyLoadOptions)
        {
            if (!IsFamilyDocument)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not a family document.");
            string name = OwnerFamily?.Name ?? Title;
            Family loaded = targetDocument.Elements.OfType<Family>().FirstOrDefault(f => f.Name == name);
            List<FamilyParameter> parameters = FamilyManager.Items.ToList();
            if (loaded == null)
            {
                loaded = targetDocument.AddElement(new Family { Name = name, FamilyParameters = parameters });
                targetDocument.AddElement(new FamilySymbol { Name = name, Family = loaded });
                return loaded;
            }
            bool inUse = targetDocument.Elements.OfType<FamilyInstance>().Any(i => i.Symbol?.Family == loaded);
            if (familyLoadOptions != null && !familyLoadOptions.OnFamilyFound(inUse, out _))
                return loaded;
            List<FamilyParameter> old = loaded.FamilyParameters;
            targetDocument.RecordUndo(() => loaded.FamilyParameters = old);
            loaded.FamilyParameters = parameters;
            loaded.Touch(false);
            return loaded;
        }
    }
}
