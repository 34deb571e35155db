using System.Globalization;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel;

/// <summary>Чизма матни — бўлакнинг жойлашуви, баландлиги, матни ва қатлами.</summary>
public sealed class DxfText {
    /// <summary>
    /// Y grows upward, so name texts are ordered by descending Y to read from top to bottom.
    /// </summary>
    public double X, Y;       // матн бошланиш нуқтаси (чизма бирлиги, x→, y↑)
    public double Height;     // матн баландлиги — чизма бирлигида
    public string Text;
    public string Layer;

    /// <summary>Матнга изоҳловчи чизиқ (выноска) бор-йўқлиги ва унинг учи.</summary>
    public bool HasLeader;
    public double LeaderX, LeaderY;

    /// <summary>
    /// Coordinates are printed rounded to whole units with invariant culture, so the output does
    /// not depend on the locale.
    /// </summary>
    public override string ToString() => $"{Text} @{X.ToString("0", CultureInfo.InvariantCulture)},{Y.ToString("0", CultureInfo.InvariantCulture)}";
}

/// <summary>Чизмадаги жадвал: қаторлар ва жойлашуви.</summary>
public sealed class DxfTable {
    public List<List<string>> Rows = new();   // [қатор][устун]
    public double X, Y;                        // жадвал координатаси
    /// <summary>
    /// With no rows the title is empty; otherwise the first row's cells are joined with spaces.
    /// </summary>
    public string Title => Rows.Count > 0 ? string.Join(" ", Rows[0]) : "";
}

public sealed class DxfPoly {
    public string Layer;
    public bool Closed;
    public List<P2> Pts = new();
}

public sealed class DxfCircle {
    public string Layer;
    public P2 C;
    public double R;
}

public sealed class DxfDocument {
    public List<DxfPoly> Polys = new();
    public List<DxfCircle> Circles = new();
    public List<DxfText> Texts = new();
    public List<DxfTable> Tables = new();
}
