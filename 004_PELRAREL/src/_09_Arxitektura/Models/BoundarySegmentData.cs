using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.Models
{
    /// <summary>
    /// One boundary segment of a room, with its source information kept so the wall behind it can
    /// be looked up.
    /// </summary>
    public class BoundarySegmentData
    {
        public Curve HostCurve { get; set; }

        /// <summary>
        /// Point inside the room, in the currently open host document coordinates.
        /// It is used to decide whether wall geometry should be offset inward or outward.
        /// </summary>
        public XYZ InteriorPointHost { get; set; }

        /// <summary>
        /// The document where BoundarySegment came from.
        /// If boundary is taken from a linked RVT, this document must not be edited
        /// and must not be committed/synchronized.
        /// </summary>
        public Document BoundaryDocument { get; set; }

        /// <summary>
        /// Original BoundarySegment.ElementId from BoundaryDocument.
        /// </summary>
        public ElementId SourceBoundaryElementId { get; set; }

        /// <summary>
        /// Transform from boundary/link document coordinates to host document coordinates.
        /// For same-document rooms this is Identity.
        /// </summary>
        public Transform BoundaryToHostTransform { get; set; }

        /// <summary>
        /// Defaults mean "no source element" and "same coordinates as host".
        /// </summary>
        public BoundarySegmentData()
        {
            SourceBoundaryElementId = ElementId.InvalidElementId;
            BoundaryToHostTransform = Transform.Identity;
        }
    }
}
