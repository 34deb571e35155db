/*
 * Fills a Windows Forms TreeView with one top-level node per sheet, replacing any earlier nodes.
 * Each node is labelled with the sheet's original number and name and keeps the SheetInfo in its
 * Tag, so code handling a node can get back to the sheet.
 */
using PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Models;

using System.Collections.Generic;
using System.Windows.Forms;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services
{
    public class BrowserTreeService
    {
        private readonly TreeView _treeView;

        public BrowserTreeService(TreeView treeView)
        {
            _treeView = treeView;
        }

        public void Load(List<SheetInfo> sheets)
        {
            // BeginUpdate and EndUpdate hold off repainting while the node list is cleared and
            // rebuilt.
            _treeView.BeginUpdate();
            _treeView.Nodes.Clear();

            foreach (SheetInfo sheet in sheets)
            {
                TreeNode node =
                    CreateNode(sheet);

                _treeView.Nodes.Add(node);
            }

            _treeView.EndUpdate();

            _treeView.ExpandAll();
        }

        private TreeNode CreateNode(SheetInfo sheet)
        {
            // Example label: number "A101" and name "Plan" show as "A101 - Plan".
            return new TreeNode
            {
                Text =
                    $"{sheet.OriginalNumber} - {sheet.OriginalName}",

                Tag = sheet
            };
        }
    }
}
