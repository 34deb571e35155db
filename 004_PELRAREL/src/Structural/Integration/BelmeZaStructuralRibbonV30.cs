/*
 * Adds the structural calculation and parameter-install buttons to a named ribbon tab and panel.
 * Both helpers look up existing items by name first, so running Register again reuses the panel
 * and does not add duplicate buttons.
 */
using System;
using System.Linq;
using Autodesk.Revit.UI;

namespace PELRAREL.Structural.Integration
{
    public static class BelmeZaStructuralRibbonV30
    {
        public const string TabName = "PelraRel";
        public const string PanelName = "04_Konstruksiya";

        public static void Register(UIControlledApplication application)
        {
            var panel = FindOrCreatePanel(application, TabName, PanelName);
            // Both command classes are loaded from the assembly that contains this code.
            var asm = System.Reflection.Assembly.GetExecutingAssembly().Location;

            AddButton(panel, "PELRAREL.Structural.Calculate", "SHNQ\nҲисоб",
                asm, "PELRAREL.Structural.RevitAdapter.PelrarelShnqColumnFinalCommandV28",
                "ШНҚ 2.03.01-24 бўйича колонна ҳисоблаш, preview ва safe update.");

            AddButton(panel, "PELRAREL.Structural.Parameters", "PELRAREL\nПараметрлар",
                asm, "PELRAREL.Structural.RevitAdapter.PelrarelInstallStructuralParametersCommandV29",
                "PELRAREL Structural shared parameter'ларини ўрнатиш.");
        }

        /// <summary>
        /// The panel name is compared case-insensitively; a new panel is created only when none
        /// matches.
        /// </summary>
        private static RibbonPanel FindOrCreatePanel(UIControlledApplication app, string tab, string panelName)
        {
            return app.GetRibbonPanels(tab).FirstOrDefault(x => string.Equals(x.Name, panelName, StringComparison.OrdinalIgnoreCase))
                   ?? app.CreateRibbonPanel(tab, panelName);
        }

        private static void AddButton(RibbonPanel panel, string internalName, string text, string asm, string commandClass, string tooltip)
        {
            // An existing item with the same internal name, in any letter case, stops the add.
            if (panel.GetItems().Any(x => string.Equals(x.Name, internalName, StringComparison.OrdinalIgnoreCase)))
                return;
            var data = new PushButtonData(internalName, text, asm, commandClass);
            // The tooltip is set only when the added item is a push button.
            if (panel.AddItem(data) is PushButton b)
                b.ToolTip = tooltip;
        }
    }
}
