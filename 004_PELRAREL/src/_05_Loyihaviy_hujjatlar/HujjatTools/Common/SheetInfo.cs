namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common
{
    /// <summary>Лист ҳақида қисқа маълумот (рўйхат ва формалар учун). Tag — листнинг ElementId'и.</summary>
    public sealed class SheetInfo
    {
        public object Tag { get; set; }
        public string Number { get; set; } = "";
        public string Name { get; set; } = "";
        public string Section { get; set; } = "";

        public override string ToString() { return Number + " - " + Name; }
    }
}
