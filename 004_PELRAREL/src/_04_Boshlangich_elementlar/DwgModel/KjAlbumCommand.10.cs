#nullable disable
using Autodesk.Revit.UI;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel;

public sealed partial class KjAlbumCommand : IExternalCommand
{
}
