using System.Reflection;
using Autodesk.Revit.UI;
using PelraRel.Core;

namespace PelraRel
{
    public static class IFCIntegratsiyaModuli
    {
        /// <summary>
        /// Reuses a panel with this name on the "PelraRel" tab when one exists, because creating a
        /// second panel with the same name fails.
        /// </summary>
        public static void Register(UIControlledApplication application)
        {
            // "Арматуралаш" панелини PelraRel слойи ичидаги мавжуд панеллар орасидан топиш ёки янги яратиш
            RibbonPanel separatePanel = null;
            foreach (RibbonPanel panel in application.GetRibbonPanels("PelraRel"))
            {
                if (panel.Name == "Арматуралаш")
                {
                    separatePanel = panel;
                    break;
                }
            }

            if (separatePanel == null)
            {
                separatePanel = application.CreateRibbonPanel("PelraRel", "Арматуралаш");
            }

            string thisAssemblyPath = Assembly.GetExecutingAssembly().Location;

            // The last argument must match the command's full type name, because Revit loads the
            // class by reflection from this assembly path.
            PushButtonData hostMapData = new PushButtonData(
                "IFC параметрлаш",
                "IFC\nарматура",
                thisAssemblyPath,
                "PelraRel.IFCHostMappingCommand");

            PushButton pb1 = separatePanel.AddItem(hostMapData) as PushButton;
            // If AddItem does not return a PushButton, the tooltip and icon are skipped.
            if (pb1 == null)
                return;

            pb1.ToolTip = "IFC арматурани асосий конструкция лементи билан боғлаш";
            pb1.LongDescription =
                "IFC'дан юкланган арматурага (Structural Rebar) асос (хост) элементнинг маркасини ёзади — спецификацияда конструкция бўйича гуруҳлаш учун. IFC экспорт/импорт эмас.";

            const string icoHost = "ico_IFCHost.png";
            RibbonIconHelper.SetIcon(pb1, icoHost);
        }
    }
}
