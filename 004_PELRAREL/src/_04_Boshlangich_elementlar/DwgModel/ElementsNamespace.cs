// KjAlbumCommand.5.cs imports PelraRel.Core.Elements and calls nothing of it; the namespace is declared so that import stands.
namespace PelraRel.Core.Elements
{
}
