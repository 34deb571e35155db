namespace PelraRel.OqVaSathlar.Models;

/// <summary>Ўқ номлари: рус алифбоси (А, Б, В …) ёки лотин (A, B, C …).</summary>
public enum GridNamingMode
{
    Russian,
    English
}

/// <summary>Ўлчам: ҳар бир ўқ орасида занжир ёки фақат четки ўқлар орасида умумий.</summary>
public enum DimensionPlacementType
{
    Chain,
    Overall
}
