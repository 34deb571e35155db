namespace PelraRel._11_Metall
{
    /// <summary>Ферма шакли; Flat — параллел белбоғли ферманинг иккинчи номи.</summary>
    public enum FermaShape
    {
        Parallel,
        Triangle,
        Trapezoid,
        SingleSlope,
        Pratt,
        Flat = Parallel
    }

    /// <summary>Ферма элементи: ВП, НП, Р, С.</summary>
    public enum FermaRole
    {
        TopChord,
        BottomChord,
        Diagonal,
        Post
    }

    /// <summary>Ферма пластиналари: фасонка, прогон пластинаси, таянч фланеци, накладка, прокладка.</summary>
    public enum FermaPlateKind
    {
        Gusset,
        Pad,
        Flange,
        Cover,
        Spacer
    }
}
