/*
 * Plain data holders for a per-metre rebar specification, with no logic beyond a few derived
 * properties. A BarPiece describes one rebar element: its bar type, diameter, grade, count,
 * lengths and shape curves. A HostInfo gathers the bars found in one host element with its length,
 * volume, concrete class and an optional span along an axis. A SpecRow is one output table row
 * built from a sample bar plus the rebar elements it stands for, and a MarkGroup collects hosts
 * and rows under one mark and header.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Spec1pm
{
    public sealed class BarPiece
    {
        public Element Rebar = null!;
        public RebarBarType BarType = null!;
        public double D;
        public int Steel;
        public bool Cold;
        public string Grade = null!;     // Ст.3 / A-III ...
        public BarKind Kind;
        public int Count;

        public double BarLenMm;
        public double TotalLenMm;

        public double AxisOverlapMm;
        /// <summary>
        /// The bar type's element id is formatted with the invariant culture so the key text never
        /// depends on the user's locale; reading it throws if BarType is still unset.
        /// </summary>
        public string TypeKey => BarType.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Two bars share a DetailKey only when both the type id and the shape signature match;
        /// with the default empty ShapeSig the key ends in a bare "|".
        /// </summary>
        public string DetailKey => TypeKey + "|" + ShapeSig;
        public string ShapeSig = "";
        public System.Collections.Generic.IList<Curve>? Curves;
    }

    public sealed class HostInfo
    {
        public Element E = null!;
        public double LenMm;
        public double VolM3;
        public int ConcreteClass;
        public string ConcreteText = null!;
        public System.Collections.Generic.List<BarPiece> Bars = new System.Collections.Generic.List<BarPiece>();
        public string Signature = "";
        public string Summary = "";
        public bool HasSpan;
        public Autodesk.Revit.DB.XYZ Axis = null!;
        public double A0, A1;
        /// <summary>
        /// The axis parameter difference is in feet and is converted to millimetres, e.g. A0 = 1.0
        /// and A1 = 3.0 give 2 × 304.8 = 609.6 mm; without a span the plain LenMm is returned.
        /// </summary>
        public double SpanMm => HasSpan ? (A1 - A0) * 304.8 : LenMm;
    }

    public sealed class SpecRow
    {
        public BarKind Kind;
        public BarPiece Sample = null!;
        public string Sort = null!;
        public string Oboz = null!;
        public string Nomi = null!;
        public int Pos;                 // 1..n
        /// <summary>
        /// Only Bent rows expose their position number here; every other kind yields 0.
        /// </summary>
        public int DetalPoz => Kind == BarKind.Bent ? Pos : 0;

        public System.Collections.Generic.List<Autodesk.Revit.DB.Element> Rebars = new System.Collections.Generic.List<Autodesk.Revit.DB.Element>();
        public string Soni = null!;
        public string Massa = null!;
        public string Izoh = null!;
        public string PosKey = null!;
    }

    public sealed class MarkGroup
    {
        public string Mark = null!;
        public string Name = null!;
        public int Order;
        public double LenM;
        public double ConcretePerM;
        public string ConcreteName = "Бетон";

        /// <summary>
        /// Trimming after the join drops the leading space when Name is empty, e.g. Name "" and
        /// Mark "Б-1" give "Б-1 — на 1 п.м".
        /// </summary>
        public string Header => (Name + " " + Mark).Trim() + " — на 1 п.м";
        public System.Collections.Generic.List<HostInfo> Hosts = new System.Collections.Generic.List<HostInfo>();
        public System.Collections.Generic.List<SpecRow> Rows = new System.Collections.Generic.List<SpecRow>();
    }
}
