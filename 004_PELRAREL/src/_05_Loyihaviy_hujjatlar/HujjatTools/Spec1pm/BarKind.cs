namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Spec1pm
{
    /// <summary>Стержень тури: бўйлама (Long), тўғри кўндаланг (Trans), эгилган (Bent).</summary>
    public enum BarKind { Long, Trans, Bent }
}
