using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PelraRel._04_Boshlangich_elementlar.DwgModel;

namespace PelraRel._09_Arxitektura.DwgArModel
{
    /// <summary>
    /// Ext, Int and Common classify walls by role; the Kind is printed as is by ToString.
    /// </summary>
    public enum ArWallKind { Ext, Int, Common }
    public enum ArOpeningKind { Door, Window, Curtain }

    /// <summary>Devor — markazi bo'yicha chiziq (A→B) va qalinligi.</summary>
    public sealed class ArWall
    {
        public ArWallKind Kind;
        public string Layer;       // DWG qatlam nomi
        /// <summary>
        /// Thickness is measured across the centre line A→B.
        /// </summary>
        public double Thick;       // mm
        public P2 A, B;
        public bool Horizontal;
        public override string ToString() => Kind + " " + Thick.ToString("0", CultureInfo.InvariantCulture) + " " + A + "→" + B;
    }

    /// <summary>Teshik — devor ichidagi tirqish: eshik, deraza yoki витраж.</summary>
    public sealed class ArOpening
    {
        public ArOpeningKind Kind;
        public string Mark;
        public P2 Center;
        /// <summary>
        /// Width, Height and Sill are in millimetres, matching the defaults in ArOptions and
        /// OpeningSizes.
        /// </summary>
        public double Width, Height, Sill;
        /// <summary>
        /// The wall that contains the opening.
        /// </summary>
        public ArWall Host;
        public override string ToString() => Kind + " " + (Mark ?? "?") + " " +
            Width.ToString("0", CultureInfo.InvariantCulture) + "x" + Height.ToString("0", CultureInfo.InvariantCulture) + " @" + Center;
    }

    public sealed class ArColumn
    {
        public P2 C;
        /// <summary>
        /// Bx and By are the column's extents along X and Y.
        /// </summary>
        public double Bx, By;   // qirralari (X va Y bo'yicha)
    }

    /// <summary>Xona — nuqta, raqam, nom va maydon.</summary>
    public sealed class ArRoom
    {
        public P2 P;                          // nuqta belgisi
        public string Number;
        public string Name;
        /// <summary>
        /// Area in square metres, unlike the other lengths in this model, which are in millimetres.
        /// </summary>
        public double AreaM2;
    }

    /// <summary>Koordinata panjara o'qi — nomi va chizig'i (A→B).</summary>
    public sealed class ArGrid
    {
        public string Name;
        public P2 A, B;
        public bool Vertical;
    }

    public sealed class ArFloor
    {
        public string Title;          // qavat sarlavhasi
        public double ElevMm;         // balandlik belgisi, mm
        public P2 Origin;
        /// <summary>
        /// Bounding extents of the plan, in the drawing's coordinate units.
        /// </summary>
        public double MinX, MinY, MaxX, MaxY;   // plan chegaralari
        public bool IsRoof;           // tom
        public List<ArGrid> Grids = new List<ArGrid>();
        public List<ArWall> Walls = new List<ArWall>();
        public List<ArOpening> Openings = new List<ArOpening>();
        public List<ArColumn> Columns = new List<ArColumn>();
        public List<ArRoom> Rooms = new List<ArRoom>();
        public List<P2> Outline = new List<P2>();   // tashqi kontur
        // aniqlangan zinalar va o'qilmagan zina izohlari
        public List<RecognizedStair> Stairs = new List<RecognizedStair>();
        public List<string> StairNotes = new List<string>();
        // alohida marshlar
        public List<RecognizedFlight> Singles = new List<RecognizedFlight>();
        public List<RecognizedFlight> LeftFlights = new List<RecognizedFlight>();
        // zina ichidagi ajratuvchi chiziqlar
        public List<(P2 A, P2 B)> Separators = new List<(P2, P2)>();
        // ko'p marshli zinalar: har biri marshlar ro'yxati
        public List<List<RecognizedFlight>> MultiStairs = new List<List<RecognizedFlight>>();

        /// <summary>
        /// Stair count is appended only when at least one stair was recognised; opening counts are
        /// split by kind.
        /// </summary>
        public override string ToString() =>
            Title + " (" + ElevMm.ToString("0", CultureInfo.InvariantCulture) + "): девор " + Walls.Count +
            ", эшик " + Openings.Count(o => o.Kind == ArOpeningKind.Door) +
            ", дераза " + Openings.Count(o => o.Kind == ArOpeningKind.Window) +
            ", витраж " + Openings.Count(o => o.Kind == ArOpeningKind.Curtain) +
            ", колонна " + Columns.Count + ", хона " + Rooms.Count +
            (Stairs.Count > 0 ? ", зина " + Stairs.Count : "");
    }

    public sealed class ArBuilding
    {
        /// <summary>Panjara o'qlari: nol belgidagi (tom bo'lmagan) qavatdan,
        /// bo'lmasa birinchi qavatdan.</summary>
        public List<ArGrid> Grids
        {
            get
            {
                // A floor counts as ground level when its elevation is within 1 mm of zero and it
                // is not a roof; for example, −0.4 mm qualifies.
                List<ArGrid> g = Floors.FirstOrDefault(f => !f.IsRoof && Math.Abs(f.ElevMm) < 1)?.Grids;
                // Falls back to the first floor's grids, then to an empty list, so callers never
                // receive null even with no floors.
                return g ?? Floors.FirstOrDefault()?.Grids ?? new List<ArGrid>();
            }
        }
        public double SlabMm;    // plita qalinligi, mm
        /// <summary>
        /// Used for windows whose sill is not given on the drawing.
        /// </summary>
        public double SillMm;    // deraza tokchasi default
        public List<ArFloor> Floors = new List<ArFloor>();
        public List<ArSection> Sections = new List<ArSection>();
        public List<ArTable> Tables = new List<ArTable>();   // ведомость/спецификация jadvallari
        // tip -> default o'lcham (mm)
        public Dictionary<string, (double W, double H)> OpeningSizes
            = new Dictionary<string, (double W, double H)>();
        public List<string> Notes = new List<string>();   // izohlar
        // xona pardozlari (kalit bo'yicha)
        public Dictionary<string, ArFinish> Finishes
            = new Dictionary<string, ArFinish>();
    }

    /// <summary>Xona pardozi: ship, devor (yuqori va pastki zona), pol, asos.</summary>
    public sealed class ArFinish
    {
        public string Ceiling;    // ship pardozi
        public string Wall;       // yuqori zona devor pardozi
        public string WallLow;    // pastki zona devor pardozi
        public string Floor;      // pol
        public string Base;
        public double WallLowMm;  // pastki zona balandligi, mm
    }

    /// <summary>Kesim: kesim chizig'i A→B va ko'rish yo'nalishi.</summary>
    public sealed class ArSection
    {
        public string Name;
        public P2 A, B;
        /// <summary>
        /// Look gives the viewing direction of the section, stored as a point.
        /// </summary>
        public P2 Look;
        public override string ToString() => Name + ": " + A + "→" + B + " look " + Look;
    }

    /// <summary>AR yuklash sozlamalari (o'rnatilmasa standart).</summary>
    public sealed class ArOptions
    {
        /// <summary>
        /// Openings wider than this or narrower than MinOpeningMm fall outside the normal limits;
        /// exterior walls use MaxExteriorOpeningMm instead.
        /// </summary>
        public double MaxOpeningMm = 3300d;
        public double MinOpeningMm = 350d;
        /// <summary>Tashqi devor teshigining eng katta eni, mm.</summary>
        public double MaxExteriorOpeningMm = 6500d;
        /// <summary>
        /// Walls at least this thick, in millimetres, are the threshold tied to exterior walls.
        /// </summary>
        public double ExteriorMinThick = 330d;
        public double DoorHeight = 2100d;
        public double WindowHeight = 1500d;
        /// <summary>
        /// Window sill height above floor level, in millimetres; the heights above are also in
        /// millimetres.
        /// </summary>
        public double WindowSill = 900d;
        public double CurtainHeight = 2700d;
    }
}
