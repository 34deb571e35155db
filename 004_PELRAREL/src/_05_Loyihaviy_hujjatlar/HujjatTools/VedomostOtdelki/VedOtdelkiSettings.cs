/*
 * Plain settings bag filled by the dialog or by RunForAgent, then passed through Build to
 * VedOtdelkiService.
 */
namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.VedomostOtdelki
{
    public sealed class VedOtdelkiSettings
    {
        public bool ByLevel { get; set; }
        public double WallHeightMm { get; set; }
        public bool SubtractOpenings { get; set; }
        public bool CreateSchedule { get; set; }
        public string ScheduleName { get; set; }
    }
}
