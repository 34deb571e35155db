namespace PelraRel._09_Arxitektura.OqOlchash.Models;

/// <summary>Ўлчам занжири қайси томонга қўйилади (Start — пастки ва чап, End — юқори ва ўнг).</summary>
public enum OqSide
{
    Start,
    End,
    Both,
    PastkiVaChap = Start,
    YuqoriVaOng = End,
    IkkalasiTomonda = Both
}
