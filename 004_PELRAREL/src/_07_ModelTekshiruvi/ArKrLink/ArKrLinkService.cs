/*
 * Plain data holders for the link step, with no behaviour of their own. KrOpening describes one
 * collected opening and carries its host wall type name, which the dialog groups by.
 * ArKrLinkOptions carries the dialog's choices, and its defaults match the dialog's initial
 * control states. ArKrLinkResult holds the counters and the note and conflict text lists.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._07_ModelTekshiruvi.ArKrLink
{
    public sealed class KrOpening
    {
        public string SourceUid;
        public bool IsDoor;
        public XYZ Center;
        public XYZ Dir;
        public double Width;
        public double Height;
        public double Thickness;
        /// <summary>
        /// The dialog groups openings by this value and compares it ordinally against the checked
        /// wall types.
        /// </summary>
        public string WallTypeName;
    }

    public sealed class ArKrLinkOptions
    {
        public RevitLinkInstance Link;
        /// <summary>
        /// Ordinal comparison, matching the set that the dialog's SelectedTypes builds.
        /// </summary>
        public HashSet<string> WallTypes = new HashSet<string>(StringComparer.Ordinal);
        public bool PlaceInserts = true;
        public FamilySymbol DoorSymbol;
        public FamilySymbol WindowSymbol;
        public double OverlapMm = 50;
        public bool LinkRoomBounding = true;
        public bool DeleteOrphans;
        public bool TransferArInserts = true;
        public bool ResizeToKr = true;
        /// <summary>
        /// The dialog never sets this value, so it stays at 600 mm.
        /// </summary>
        public double MatchToleranceMm = 600;
        public bool DeleteArStructure;
        public bool DelColumns = true;
        public bool DelFraming = true;
        public bool DelFoundations = true;
        public bool DelStructuralFloors = true;
        /// <summary>
        /// The dialog fills this after the object is created, with ElementIds of the checked host
        /// wall types.
        /// </summary>
        public HashSet<ElementId> DeleteWallTypeIds = new HashSet<ElementId>();
    }

    public sealed class ArKrLinkResult
    {
        public int Created;
        public int Updated;
        public int Unchanged;
        public int Inserts;
        public int Orphans;
        public int OrphansDeleted;
        public int Skipped;
        public int NotCut;
        public int Transferred;
        public int SizeMismatch;
        public int KrWithoutAr;
        public int ArWithoutKr;
        public int Deleted;
        public int NotDeleted;
        public int WallsKept;
        public List<string> Notes = new List<string>();
        public List<string> Conflicts = new List<string>();
    }
}
