using System;

namespace PelraRel._08_CDE.Models
{
    /// <summary>
    /// An opening task on the CDE: where MEP crosses a wall or floor of another model, the size and
    /// direction of the opening, and the structural reviewer's decision. Lengths in mm, in shared
    /// coordinates.
    /// </summary>
    public class CdeOpeningTaskDto
    {
        public Guid id { get; set; }
        public Guid projectId { get; set; }
        public int number { get; set; }
        /// <summary>The UniqueId of the task element in the MEP model that sent it.</summary>
        public string sourceUid { get; set; }
        public string mark { get; set; }
        public string sourceModel { get; set; }
        public string system { get; set; }
        public string level { get; set; }
        /// <summary>"Wall" or "Floor".</summary>
        public string hostKind { get; set; }
        public string hostText { get; set; }
        public double cx { get; set; }
        public double cy { get; set; }
        public double cz { get; set; }
        /// <summary>The host's direction: along the wall, or the opening's width direction in a floor.</summary>
        public double ux { get; set; }
        public double uy { get; set; }
        public double uz { get; set; }
        public double widthMm { get; set; }
        public double heightMm { get; set; }
        public double depthMm { get; set; }
        public bool round { get; set; }
        public string elevationText { get; set; }
        /// <summary>New, Changed, Approved, Rejected, Cut or Cancelled.</summary>
        public string status { get; set; }
        public string decisionReason { get; set; }
        public string decidedBy { get; set; }
        public string cutBy { get; set; }

        public string SizeText => round
            ? "Ø" + widthMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            : widthMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "×" + heightMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>One entry of an opening task's history: a change, a decision or a comment.</summary>
    public class CdeOpeningEventDto
    {
        public DateTime atUtc { get; set; }
        public string userName { get; set; }
        /// <summary>Created, Moved, Resized, Changed, Approved, Rejected, Cut, Cancelled, Restored or Comment.</summary>
        public string kind { get; set; }
        public string fromValue { get; set; }
        public string toValue { get; set; }
        public string text { get; set; }
    }
}
