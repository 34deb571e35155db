namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.FindReplace
{
    /// <summary>Топилган матн қаерда: лист номи, кўриниш номи, матн, хона номи ёки параметр.</summary>
    public enum FrTarget { SheetName, ViewName, TextNote, RoomName, Parameter }
}
