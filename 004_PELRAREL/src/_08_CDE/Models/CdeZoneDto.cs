using System;
using System.Collections.Generic;

namespace PelraRel._08_CDE.Models
{
    /// <summary>СОДдаги иш бўлаги: муддат, ҳолат, бажарилиш %, юборилган элементлар ва ҳажмлари.</summary>
    public class CdeZoneDto
    {
        public Guid id { get; set; }
        public Guid projectId { get; set; }
        public string name { get; set; }
        public string status { get; set; }
        public double progress { get; set; }
        public DateTime? start { get; set; }
        public DateTime? finish { get; set; }
        public List<string> uniqueIds { get; set; }
        public double volumeM3 { get; set; }
        public double areaM2 { get; set; }
        public string mainLevel { get; set; }

        public override string ToString() => string.IsNullOrWhiteSpace(status) ? name : $"{name}  [{status}, {progress:0}%]";
    }
}
