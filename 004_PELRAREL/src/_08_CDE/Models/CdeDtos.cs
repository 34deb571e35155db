/*
 * Plain data shapes for CDE projects, folders, documents, document versions, locks, Revit sheets
 * and work-plan sync counts. Several types override ToString to build short display text from
 * whichever fields are filled. CdeProjectDetailsDto pairs one project with its folder list, and
 * CdeLockStateDto wraps an optional CdeLockInfoDto.
 */
using System;
using System.Collections.Generic;

namespace PelraRel._08_CDE.Models
{
    public class CdeProjectDto
    {
        public Guid id { get; set; }
        public string code { get; set; }
        public string name { get; set; }
        /// <summary>
        /// When code is blank, the text falls back to name and then to id. Code "A1" with name
        /// "Tower" gives "A1 — Tower", and code "A1" with a null name gives "A1 — ".
        /// </summary>
        public override string ToString() => string.IsNullOrWhiteSpace(code) ? (name ?? id.ToString()) : $"{code} — {name}";
    }

    public class CdeFolderDto
    {
        public Guid id { get; set; }
        public Guid projectId { get; set; }
        public string code { get; set; }
        public string name { get; set; }
        public string state { get; set; }
        /// <summary>
        /// Takes the first non-null value of state, name, code and id, in that order. An empty
        /// string is not skipped, because only null falls through.
        /// </summary>
        public override string ToString() => state ?? name ?? code ?? id.ToString();
    }

    public class CdeProjectDetailsDto
    {
        public CdeProjectDto project { get; set; }
        public List<CdeFolderDto> folders { get; set; }
    }

    public class CdeDocumentDto
    {
        public Guid id { get; set; }
        public Guid projectId { get; set; }
        public Guid folderId { get; set; }
        public string fileName { get; set; }
        public string discipline { get; set; }
        public string status { get; set; }
        public int currentVersion { get; set; }
        public DateTime updatedAtUtc { get; set; }

        public override string ToString()
        {
            // A version of zero or below shows as "-", while currentVersion 3 shows as "V3".
            string v = currentVersion > 0 ? "V" + currentVersion : "-";
            // For example, fileName "A.pdf", discipline "AR", status "WIP" and version 3 give
            // "A.pdf  [AR / WIP / V3]". A null fileName is replaced by the id.
            return $"{fileName ?? id.ToString()}  [{discipline} / {status} / {v}]";
        }
    }

    public class CdeRevitSheetDto
    {
        public string number { get; set; }
        public string name { get; set; }
        public int viewCount { get; set; }
        public string uniqueId { get; set; }
    }

    public class CdeWorkPlanSyncResultDto
    {
        public int matched { get; set; }
        public int started { get; set; }
        public int missing { get; set; }
        public List<string> unplanned { get; set; }
    }

    public class CdeLockInfoDto
    {
        public Guid userId { get; set; }
        public string lockedBy { get; set; }
        public DateTime expiresAtUtc { get; set; }
    }

    public class CdeLockStateDto
    {
        public bool locked { get; set; }
        public CdeLockInfoDto item { get; set; }
    }

    public class CdeDocumentVersionDto
    {
        public Guid id { get; set; }
        public Guid documentId { get; set; }
        public int versionNo { get; set; }
        public string storagePath { get; set; }
        public string uploadedBy { get; set; }
        public string comment { get; set; }
        public DateTime uploadedAtUtc { get; set; }

        public override string ToString()
        {
            // ToLocalTime uses the machine's time zone and treats an Unspecified-kind value as
            // UTC. The result is formatted as day.month.year hours:minutes.
            string text = "V" + versionNo + " — " + uploadedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            // A blank uploader or comment leaves out its whole " — " segment, so there is no
            // dangling separator.
            if (!string.IsNullOrWhiteSpace(uploadedBy)) text += " — " + uploadedBy;
            if (!string.IsNullOrWhiteSpace(comment)) text += " — " + comment;
            return text;
        }
    }
}
