/*
 * Declares an internal class whose only member is an empty parameterless constructor.
 */
using PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Models;

using System.Windows.Forms;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services
{
    internal class TreeDragDropService
    {
        public TreeDragDropService()
        {
        }
    }
}
