using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace PelraRel._09_Arxitektura.Models
{
    public class RoomFinishData
    {
        /// <summary>
        /// Room from either the host document or a loaded link document.
        /// </summary>
        public Room Room { get; set; }

        /// <summary>
        /// Document that owns Room.
        /// </summary>
        public Document SourceDocument { get; set; }

        /// <summary>
        /// Link instance that owns Room. Null means room belongs to host document.
        /// </summary>
        public RevitLinkInstance LinkInstance { get; set; }

        /// <summary>
        /// Transform from source room document coordinates to host document coordinates.
        /// Host rooms use Identity.
        /// </summary>
        public Transform SourceToHostTransform { get; set; }

        public string RoomNumber { get; set; }
        public string RoomName { get; set; }

        public double SourceBaseElevation { get; set; }
        /// <summary>
        /// Elevation in host coordinates that finish walls start at; Height is measured up from it.
        /// </summary>
        public double HostBaseElevation { get; set; }
        public double Height { get; set; }

        public RoomFinishData()
        {
        }

        public bool IsLinked
        {
            get
            {
                return LinkInstance != null;
            }
        }

        /// <summary>
        /// Gives "HOST" for host rooms or "LINK_" plus the link instance id, so rooms from
        /// different links get different keys.
        /// </summary>
        public string SourceKey
        {
            get
            {
                if (LinkInstance == null)
                    return "HOST";

                return "LINK_" + LinkInstance.Id.Value.ToString();
            }
        }
    }
}
