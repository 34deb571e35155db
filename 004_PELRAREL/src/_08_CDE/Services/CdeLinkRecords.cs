using System;

namespace PelraRel._08_CDE.Services
{
    /// <summary>Модел → СОД лойиҳаси ва линклар папкаси (CdeLinkStore, links.txt).</summary>
    public sealed class CdeLinkBinding
    {
        public string ModelKey { get; set; }
        public string Server { get; set; }
        public Guid ProjectId { get; set; }
        public string LinksFolder { get; set; }
        public bool CreateMissing { get; set; }
        public bool SharedCoordinates { get; set; }
        public bool OnlyShared { get; set; }
        public bool CheckOnOpen { get; set; }
    }

    /// <summary>Линклар папкасидаги файл → СОД ҳужжати ва юклаб олинган версияси (манифест).</summary>
    public sealed class CdeLinkManifestEntry
    {
        public string FileName { get; set; }
        public Guid DocumentId { get; set; }
        public int Version { get; set; }
        public DateTime DownloadedAt { get; set; }
    }

    /// <summary>Марказий модел → СОДга автоматик нашр (autopublish.txt).</summary>
    public sealed class CdeAutoPublish
    {
        public string CentralKey { get; set; }
        public string Server { get; set; }
        public Guid ProjectId { get; set; }
        public Guid FolderId { get; set; }
        public string Discipline { get; set; }
        public int IntervalMinutes { get; set; }
        public DateTime LastPublished { get; set; }
        public int LastVersion { get; set; }
        public string LastError { get; set; }
        public Guid DocumentId { get; set; }
    }

    /// <summary>Модел → СОД лойиҳасининг иш режаси бўлими (workplan.txt).</summary>
    public sealed class CdeWorkPlanBinding
    {
        public string ModelKey { get; set; }
        public string Server { get; set; }
        public Guid ProjectId { get; set; }
        public string Section { get; set; }
        public bool AutoSync { get; set; }
    }
}
