/*
 * Adds the "Бошланғич элементлар" panel to the PelraRel tab with four push buttons. Each one is
 * bound by a type-name string to a command class in this assembly.
 */
namespace PelraRel
{
    using System.Reflection;
    using Autodesk.Revit.UI;
    using PelraRel.Core;

    public static class KonstruksiyaModuli
    {
        public static void Register(UIControlledApplication application)
        {
            // Like DwgModuli, this needs the "PelraRel" tab to exist already.
            RibbonPanel panel = application.CreateRibbonPanel("PelraRel", "Бошланғич элементлар");
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            PushButtonData axisData = new PushButtonData("AxisLevel", "Ўқ ва\nСатхлар", assemblyPath, "PelraRel.OqVaSathlar.Commands.AxisLevelCommand");
            PushButton axisButton = panel.AddItem(axisData) as PushButton;
            // This first button is the only one whose failure ends the method, so if Revit does
            // not return a PushButton here, none of the three later buttons are added.
            if (axisButton == null)
                return;
            // This tooltip is set on the button after it is added, while the later buttons set
            // ToolTip on their PushButtonData before AddItem.
            axisButton.ToolTip = "Ўқлар, сатхлар ваўлчамларни автоматик яратиш";
            RibbonIconHelper.SetIcon(axisButton, "ico_axis_level.png");

            PushButtonData stairData = new PushButtonData("Zinapoya", "Зинапоя", assemblyPath, "PelraRel._04_Boshlangich_elementlar.Zinapoya.ZinapoyaCommand");
            // Because the tooltip is already on the data, a failed cast after AddItem only skips
            // the icon step for this button.
            stairData.ToolTip = "Монолит зинапоя: тўғри, Г, П ёки 3 маршли; поғоналар 200 / 150 / 100 мм; марш ва майдонча плиталари, поғоналар, арматура, спецификация, қирқимлар ва лист.";
            PushButton stairButton = panel.AddItem(stairData) as PushButton;
            if (stairButton != null)
                RibbonIconHelper.SetIcon(stairButton, "ico_stair.png");

            PushButtonData lintelData = new PushButtonData("Peremychka", "Перемычка", assemblyPath, "PelraRel._04_Boshlangich_elementlar.Peremychka.PeremychkaCommand");
            lintelData.ToolTip = "Эшик ва деразалар устига перемычка моделлаштиради («Несущий каркас», балка): узунлик = проём + 2 × таяниш, ости — проём тепасида. Устида балка бор проёмлар ўтказиб юборилади.";
            // LongDescription is the extra text Revit shows when the pointer stays on the button
            // longer.
            lintelData.LongDescription = "Деворларни ёки эшик/деразаларни танланг. Яратилган перемычкалар танлаб қўйилади — кейин «Балка арматуралаш» билан бирданига арматураланади.";
            PushButton lintelButton = panel.AddItem(lintelData) as PushButton;
            if (lintelButton != null)
                RibbonIconHelper.SetIcon(lintelButton, "ico_peremychka.png");

            PushButtonData coreData = new PushButtonData("Serdechnik", "Сердечник", assemblyPath, "PelraRel._04_Boshlangich_elementlar.Serdechnik.SerdechnikCommand");
            coreData.ToolTip = "Эшик ва деразаларнинг икки ёнига сердечник моделлаштиради ва арматуралайди: эни 130 (ёки 250), қалинлиги — ғишт қатлами, баландлиги — девор баландлиги.";
            // The core button follows the same pattern: tooltip and long description go on the
            // data first, and the icon is set only when a PushButton comes back.
            coreData.LongDescription = "Эни < 250 — 2 та ишчи арматура (перепусксиз), ≥ 250 — 4 та бурчак арматура (40d перепуск). Арматура девордан 450 мм чиқади ва 90° букилиб 40d анкеровка. Хомут Ø6, қадам 200.";
            PushButton coreButton = panel.AddItem(coreData) as PushButton;
            if (coreButton != null)
                RibbonIconHelper.SetIcon(coreButton, "ico_serdechnik.png");
        }
    }
}
