using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.SendvichPanel;

/// <summary>Панеллар девор бўйлаб қандай терилади: ётиқ (горизонтал) ёки тик (вертикал).</summary>
public enum SpLayout
{
    Horizontal,
    Vertical
}

/// <summary>Ранг кимга берилади: танланган панеллар, уларнинг деворлари ёки пастдан қаторлар.</summary>
public enum SpColorMode
{
    Selected,
    Wall,
    BottomRows,
    ExactlyThis = Selected,
    WholeWall = Wall
}

/// <summary>Девор панеллари раскладкаси созламалари (ўлчамлар мм да).</summary>
public sealed class SendvichSettings
{
    public SpLayout Layout { get; set; } = SpLayout.Horizontal;
    /// <summary>Марка префикси: СП-1, СП-2 …</summary>
    public string Prefix { get; set; } = "СП-";
    /// <summary>Панелнинг ишчи эни (модул).</summary>
    public double ModuleMm { get; set; } = 1000;
    /// <summary>Панелнинг энг катта узунлиги.</summary>
    public double MaxLengthMm { get; set; } = 6000;
    /// <summary>Чок (бўлиш оралиғи) кенглиги.</summary>
    public double GapMm { get; set; }
    public bool JointsAtGrids { get; set; } = true;
    /// <summary>Ётиқ панел нечта грид оралиғини қоплайди.</summary>
    public int BaysPerPanel { get; set; } = 1;
    /// <summary>Тик панеллар девор охиридан терилади.</summary>
    public bool StartFromEnd { get; set; }
    public bool MergeLayers { get; set; } = true;
    /// <summary>Parts бор деворни қайта бўлиш.</summary>
    public bool Redo { get; set; } = true;
    /// <summary>Асосий ранг; null — девор материали қолади.</summary>
    public RalColor BaseRal { get; set; }
    public bool CreateSchedule { get; set; } = true;
    public bool ShowPartsInView { get; set; } = true;
    public bool TagInView { get; set; } = true;
}

/// <summary>Битта деворнинг натижаси: панеллар сони ёки ўтказиб юборилиш сабаби.</summary>
public sealed class SpWallResult
{
    public string WallName { get; set; }
    public string Skipped { get; set; }
    public double ThickMm { get; set; }
    public int Panels { get; set; }
    /// <summary>Таянчлар (грид ўқлари ёки чоклар) орасидаги масофалар, мм.</summary>
    public List<double> Spans { get; } = new List<double>();
}

/// <summary>Битта панел (Part ёки кровля DirectShape) ва унинг ўлчамлари.</summary>
public sealed class SpPanel
{
    public ElementId Id;
    public ElementId WallId;
    public double LengthMm;
    public double WidthMm;
    public double ThickMm;
    public double AreaM2;
    public bool Cut;
    public XYZ Center;
    public XYZ Normal;
    public double ZMin;
    public double ZMax;
    public string Material;
    public string Key;
    public string Mark;
    public string Note;
}
