/*
 * Maps plugin commands and forms to documentation page slugs, then wires those pages into Revit
 * ribbon contextual help and into WinForms F1 and title-bar help. ApplyRibbon walks ribbon panels
 * and sets each push button's help URL by looking up its full class name in ClassToSlug. Attach
 * hooks a form once, resolves its slug through SlugForForm (exact form name first, then a
 * namespace match against ClassToSlug), and lets an IHelpSlug implementation override that slug
 * each time help is asked for. Every path builds its address through Url, which appends the slug
 * and a language code to BaseUrl, and Open passes that address to the shell. Most calls sit in
 * catch-all blocks, so a failure leaves an item or form without help instead of raising an error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using PelraRel.Core.Localization;

namespace PelraRel.Core.Help
{
    public static class DocsHelp
    {
        /// <summary>
        /// Because this is a public const, assemblies that reference it copy the value in at their
        /// own compile time and keep the old value until they are rebuilt.
        /// </summary>
        public const string BaseUrl = "https://docs-portal.example/revit/docs";

        /// <summary>
        /// Shared namespace prefix for the reinforcement commands. Some keys below write the same
        /// prefix out in full, which produces an identical key string.
        /// </summary>
        private const string Ns = "PelraRel._03_Armaturalash_Avtomatizatsiyasi.";

        /// <summary>
        /// Full command class name to page slug. The comparer is ordinal, so keys are
        /// case-sensitive: the "PELRAREL.Structural" keys match only that exact casing. Many
        /// classes may share one slug, but each key may appear only once, because the collection
        /// initializer calls Add and a repeated key throws when the class is first used.
        /// SlugForForm also reads these keys as namespaces when it infers a form's page.
        /// </summary>
        private static readonly Dictionary<string, string> ClassToSlug = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { Ns + "Fundament.Armaturalash.LentaFundamentArmaturaCommand", "fundament-lenta" },
            { Ns + "Fundament.Armaturalash.UstunliFundamentArmaturaCommand", "fundament-ustunli" },
            { Ns + "Fundament.Armaturalash.FundamentArmaturaCommand", "fundament-plita" },
            { Ns + "Fundament.Kotlovan.KotlovanCommand", "kotlovan" },
            { Ns + "Fundament.Armaturalash.PlitaArmaturaCommand", "plita" },
            { Ns + "Devor.Command.DevorArmaturaCommand", "devor" },
            { Ns + "Kolonna.ColumnRebarCommand", "kolonna" },
            { "PelraRel.Core.Ai.AiPaneCommand", "pelrarel-ai" },
            { "PelraRel.Core.Ai.McpSetupCommand", "claude-desktop" },
            { "PelraRel.Core.Feedback.FeedbackCommand", "fikr-bildirish" },
            { "PelraRel.Core.Licensing.LicenseCommand", "litsenziya" },
            { "PelraRel.Core.Updates.UpdateCommand", "yangilash" },
            { "PelraRel.Core.ShowAllSectionCommand", "bolim-tanlash" },
            { "PelraRel.Core.ShowBaseElementsSectionCommand", "bolim-tanlash" },
            { "PelraRel.Core.ShowArchitectureSectionCommand", "bolim-tanlash" },
            { "PelraRel.Core.ShowRebarSectionCommand", "bolim-tanlash" },
            { "PelraRel.Core.ShowMetallSectionCommand", "bolim-tanlash" },
            { "PelraRel.Core.ShowLiraSectionCommand", "bolim-tanlash" },
            { "PelraRel.Core.ShowQaSectionCommand", "bolim-tanlash" },
            { "PelraRel.Core.ShowDocumentsSectionCommand", "bolim-tanlash" },
            { "PelraRel.Core.ShowMepSectionCommand", "bolim-tanlash" },
            { "PelraRel.Core.ShowCdeSectionCommand", "bolim-tanlash" },
            { "PelraRel.Core.Localization.SetLanguageUzCommand", "til" },
            { "PelraRel.Core.Localization.SetLanguageRuCommand", "til" },
            { "PelraRel.Core.Localization.SetLanguageKkCommand", "til" },
            { "PelraRel.Core.Localization.SetLanguageKyCommand", "til" },
            { "PelraRel.Core.Localization.SetLanguageTgCommand", "til" },
            { "PelraRel.Core.Localization.SetLanguageAzCommand", "til" },
            { Ns + "Balka.BalkaCommand", "balka" },
            { Ns + "DopArmaturaProem.Command.DopArmaturaProemCommand", "proem-devor" },
            { Ns + "DopArmaturaProem.Perekritie_uchun.Command.DopArmaturaProemPerekritieCommand", "proem-perekritie" },
            { Ns + "ArmaturaKakTelo.Command.ArmaturaKakTeloCommand", "armatura-korsatish" },


            { Ns + "Utilitalar.RebarSplitCommand", "armatura-bolish" },
            { Ns + "Utilitalar.ColumnGroupingCommand", "kolonna-guruhi" },
            { Ns + "Utilitalar.RebarChangeHostCommand", "host-almashtirish" },
            { Ns + "Utilitalar.RebarMoveToHostCommand", "asosdan-asosga" },
            { Ns + "Utilitalar.RebarCopyToHostCommand", "asosga-nusxalash" },
            { Ns + "Utilitalar.RebarDeleteFromHostCommand", "asosdagi-ochirish" },
            { Ns + "Utilitalar.RebarExplodeSetCommand", "nabor-portlatish" },
            { Ns + "Utilitalar.RebarDivideSetCommand", "nabor-bolish" },
            { Ns + "Utilitalar.RebarMergeCommand", "set-birlashtirish" },
            { Ns + "Utilitalar.RebarBulkParametersCommand", "parametrlar-ommaviy" },
            { Ns + "Utilitalar.RebarSelectByHostCommand", "asos-boyicha-tanlash" },
            { Ns + "LiraRevit.Zonalar.LiraZoneCommand", "lira-plita-zonalari" },

            { Ns + "Uzellar.UzelSaveCommand", "uzelni-saqlash" },
            { Ns + "Uzellar.UzelLoadCommand", "uzelni-yuklash" },

            { "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.VrsCheck.VrsCheckCommand", "vrs-tekshiruvi" },
            { "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.VrsCheck.SteelSummaryCommand", "svodnaya-vedomost" },
            { Ns + "Utilitalar.RebarWasteCommand", "obrez-koeffitsienti" },
            { "PelraRel._07_ModelTekshiruvi.Utilitalar.UnjoinSelectedCommand", "birlashtirishni-ajratish" },
            { "PelraRel._07_ModelTekshiruvi.Utilitalar.DisableAnalyticalCommand", "analitikani-ochirish" },
            { "PelraRel._07_ModelTekshiruvi.Utilitalar.CopyPropertiesCommand", "xossalarni-nusxalash" },
            { "PelraRel._07_ModelTekshiruvi.Utilitalar.ParamSearchCommand", "parametr-qidirish" },
            { "PelraRel._07_ModelTekshiruvi.Utilitalar.LinkManagerCommand", "svyazlar-boshqaruvi" },
            { "PelraRel._07_ModelTekshiruvi.Utilitalar.ResetTextFormatCommand", "matn-formatini-tozalash" },
            { "PelraRel._07_ModelTekshiruvi.Utilitalar.SharedParamFamiliesCommand", "umumiy-parametrlar-oilalar" },
            { "PelraRel._07_ModelTekshiruvi.Utilitalar.FamilyReloadCommand", "oilalarni-yangilash" },
            { "PelraRel._07_ModelTekshiruvi.Utilitalar.WorksetAssignCommand", "ishchi-toplamlar" },
            { "PelraRel._07_ModelTekshiruvi.Utilitalar.PurgeUnusedCommand", "ishlatilmaganlarni-tozalash" },
            { "PelraRel._07_ModelTekshiruvi.Utilitalar.RenameViewsCommand", "korinishlarni-qayta-nomlash" },
            { "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.RebarViews.ElementViewsCommand", "element-korinishlari" },
            { "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.RebarViews.RebarTagCommand", "armaturani-markalash" },
            { Ns + "Audit.RebarTypeAuditCommand", "armatura-audit" },
            { "PelraRel._05_Loyihaviy_hujjatlar.Jadvallar.ScheduleDuplicate.Commands.ScheduleDuplicateCommand", "jadval-nusxa" },
            { "PelraRel._05_Loyihaviy_hujjatlar.Jadvallar.Xona_otdelkasi.Commands.CalculateFinishCommand", "xona-otdelka" },
            { "PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Command", "varaq-raqamlash" },
            { "PelraRel._05_Loyihaviy_hujjatlar.Jadvallar.VRS.VrsColumnOptimizerCommand", "vrs-kalibrovka" },
            { "PelraRel._05_Loyihaviy_hujjatlar.Jadvallar.Pozitsiyalash.PositionCommand", "pozitsiyalash" },
            { "PelraRel._05_Loyihaviy_hujjatlar.Jadvallar.BetonArmatura.ConcreteReinforcement", "beton-armatura" },
            { "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.PdfExport.PdfExportCommand", "pdf-eksport" },
            { "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.BatchExport.BatchExportCommand", "paket-eksport" },
            { "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Shtamp.ShtampCommand", "shtamp" },
            { "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.SheetsFromExcel.SheetsFromExcelCommand", "excel-varaqlar" },
            { "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.ViewAlign.ViewAlignCommand", "korinish-tekislash" },
            { "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.VedomostChertezhey.VedChertezhCommand", "vedomost-chertezh" },
            { "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.VedomostOtdelki.VedOtdelkiCommand", "vedomost-otdelka" },
            { "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.VedomostPeremychek.VedPeremychekCommand", "vedomost-peremychka" },
            { "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Spec1pm.Spec1pmCommand", "spetsifikatsiya-1pm" },
            { "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.HisobJadvallari.HisobJadvallariCommand", "hisob-jadvallari" },
            { "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.FindReplace.FindReplaceCommand", "topish-almashtirish" },
            { "PelraRel._05_Loyihaviy_hujjatlar.Qoshimcha.MarkingCommand", "markalash" },
            { "PelraRel._05_Loyihaviy_hujjatlar.Qoshimcha.ExcelExportCommand", "excel-eksport" },
            { "PelraRel._05_Loyihaviy_hujjatlar.Qoshimcha.SheetDuplicatorCommand", "varaq-nusxa" },
            { "PelraRel._09_Arxitektura.Spetsifikatsiya.Commands.SpetsifikatsiyaCommand", "spetsifikatsiya" },
            { "PelraRel.DwgExportCommand", "dwg-eksport" },
            { "PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.LiraModelCommand", "lira-model" },
            { "PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.LiraRevitCommand", "lira-revit" },
            { "PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.LiraAlignCommand", "lira-boglash" },
            { "PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.Devorlar.LiraWallFloorsCommand", "lira-devor-qavatlar" },
            { "PelraRel._04_Boshlangich_elementlar.Zinapoya.ZinapoyaCommand", "zinapoya" },
            { "PelraRel._04_Boshlangich_elementlar.DwgModel.DwgModelCommand", "dwg-model" },
            { "PelraRel._04_Boshlangich_elementlar.DwgModel.DwgRebarCommand", "dwg-armatura" },
            { "PelraRel._04_Boshlangich_elementlar.DwgModel.DwgOpeningsCommand", "dwg-teshiklar" },
            { "PelraRel._04_Boshlangich_elementlar.Peremychka.PeremychkaCommand", "peremychka" },
            { "PelraRel._04_Boshlangich_elementlar.Serdechnik.SerdechnikCommand", "serdechnik" },
            { "PelraRel._07_ModelTekshiruvi.ModelChecker.ModelCheckerCommand", "model-tekshiruvi" },
            { "PelraRel._07_ModelTekshiruvi.EirCheck.EirParamsCommand", "eir-parametrlar" },
            { "PelraRel._07_ModelTekshiruvi.EirCheck.EirCheckCommand", "eir-tekshiruv" },
            { "PelraRel._07_ModelTekshiruvi.ArKrLink.ArKrLinkCommand", "ar-kr-boglash" },
            { "PelraRel._11_Metall.MetallColumnBaseCommand", "metall-baza" },
            { "PelraRel._11_Metall.MetallBeamColumnCommand", "metall-balka-kolonna" },
            { "PelraRel._11_Metall.MetallBeamBeamCommand", "metall-balka-balka" },
            { "PelraRel._11_Metall.MetallGussetCommand", "metall-fasonka" },
            { "PelraRel._11_Metall.MetallAutoConnectCommand", "metall-avto" },
            { "PelraRel._11_Metall.MetallProyomKarkasCommand", "metall-proyom-karkas" },
            { "PelraRel._11_Metall.MetallFermaCommand", "metall-ferma" },
            { "PelraRel._11_Metall.FamilyLibraryCommand", "oilalar-kutubxonasi" },
            { "PelraRel._11_Metall.MetallEditCommand", "metall-tahrirlash" },
            { "PelraRel._11_Metall.MetallUpdateCommand", "metall-tahrirlash" },
            { "PelraRel._11_Metall.MetallDeleteCommand", "metall-tahrirlash" },
            { "PelraRel._11_Metall.MetallNumberingCommand", "metall-spetsifikatsiya" },
            { "PelraRel._11_Metall.MetallScheduleCommand", "metall-spetsifikatsiya" },
            { "PelraRel._11_Metall.MetallQoplamaCommand", "qoplama-yuzasi" },
            { "PELRAREL.Structural.RevitAdapter.PelrarelInstallStructuralParametersCommandV29", "hisob-parametrlar" },
            { "PELRAREL.Structural.RevitAdapter.PelrarelShnqColumnFinalCommandV28", "hisob-kolonna" },
            { "PELRAREL.Structural.Hisob.BalkaHisobiCommand", "hisob-balka" },
            { "PELRAREL.Structural.Hisob.PlitaHisobiCommand", "hisob-plita" },
            { "PELRAREL.Structural.Hisob.DevorHisobiCommand", "hisob-devor" },
            { "PELRAREL.Structural.Hisob.FundamentHisobiCommand", "hisob-fundament" },

            { "PelraRel._09_Arxitektura.Kvartira.Commands.KvartirografiyaCommand", "kvartirografiya" },
            { "PelraRel._09_Arxitektura.Kvartira.Commands.TepCommand", "tep" },
            { "PelraRel._09_Arxitektura.PolEksplikatsiya.PolEksplikatsiyaCommand", "pol-eksplikatsiya" },
            { "PelraRel._09_Arxitektura.EshikJadvali.EshikJadvaliCommand", "eshik-jadvali" },
            { "PelraRel._09_Arxitektura.EshikJadvali.DerazaJadvaliCommand", "deraza-jadvali" },
            { "PelraRel._09_Arxitektura.EshikJadvali.VitrajJadvaliCommand", "vitraj-jadvali" },
            { "PelraRel._09_Arxitektura.Commands.RoomFinishCommand", "otdelka-yaratish" },
            { "PelraRel._09_Arxitektura.XonalarniJoylash.Commands.XonalarniJoylashCommand", "xonalarni-joylash" },
            { "PelraRel._09_Arxitektura.OgrajdenieHisobi.Commands.OgrajdenieGeneratorCommand", "ograjdenie" },
            { "PelraRel._09_Arxitektura.AvtoMarka.Commands.AvtoMarkaCommand", "avto-marka" },
            { "PelraRel._09_Arxitektura.AvtoMarka.Commands.GklMarkaCommand", "gkl-marka" },
            { "PelraRel._09_Arxitektura.Boyash.Commands.BoyashCommand", "ranglash" },
            { "PelraRel._09_Arxitektura.Raqamlash.Commands.RaqamlashCommand", "raqamlash" },
            { "PelraRel._09_Arxitektura.OqOlchash.Commands.OqOlchashCommand", "oq-olchash" },
            { "PelraRel._09_Arxitektura.RazrezOtmetka.RazrezOtmetkaCommand", "razrez-otmetka" },

            { "PelraRel._09_Arxitektura.SendvichPanel.SendvichPanelCommand", "sendvich-panel" },
            { "PelraRel._09_Arxitektura.SendvichPanel.SendvichHorizontalCommand", "sendvich-panel" },
            { "PelraRel._09_Arxitektura.SendvichPanel.SendvichVerticalCommand", "sendvich-panel" },
            { "PelraRel._09_Arxitektura.SendvichPanel.SendvichRalCommand", "sendvich-ral" },
            { "PelraRel._09_Arxitektura.SendvichPanel.SendvichTagCommand", "sendvich-marka" },
            { "PelraRel._09_Arxitektura.SendvichPanel.SendvichDoborCommand", "sendvich-dobor" },
            { "PelraRel._09_Arxitektura.SendvichPanel.SendvichKrovlyaCommand", "sendvich-krovlya" },

            { "PelraRel.OqVaSathlar.Commands.AxisLevelCommand", "oq-sathlar" },

            { Ns + "Fundament.Priyamka.PriyamkaArmaturaCommand", "priyamka" },
            { "PelraRel._10_MEP.Aksonometriya.AksonometriyaCommand", "mep-aksonometriya" },
            { "PelraRel._10_MEP.AvtoMarka.MepAvtoMarkaCommand", "mep-avto-marka" },
            { "PelraRel._10_MEP.Diffuzor.DiffuzorCommand", "mep-diffuzor" },
            { "PelraRel._10_MEP.HavoBalansi.HavoBalansiCommand", "mep-havo-balansi" },
            { "PelraRel._10_MEP.IssiqlikYoqotish.IssiqlikYoqotishCommand", "mep-issiqlik-yoqotish" },
            { "PelraRel._10_MEP.IssiqlikYoqotish.RadiatorJoylashCommand", "mep-radiator-joylash" },
            { "PelraRel._10_MEP.Izolyatsiya.IzolyatsiyaCommand", "mep-izolyatsiya" },
            { "PelraRel._10_MEP.Kabel.KabelCommand", "mep-kabel-jurnali" },
            { "PelraRel._10_MEP.Eom.EomHisobCommand", "mep-eom-hisob" },
            { "PelraRel._10_MEP.Eom.EomKatalogCommand", "mep-eom-katalog" },
            { "PelraRel._10_MEP.Eom.EomUlashCommand", "mep-eom-ulash" },
            { "PelraRel._10_MEP.Eom.EomTrassaCommand", "mep-eom-trassa" },
            { "PelraRel._10_MEP.Eom.EomSpecCommand", "mep-eom-spec" },
            { "PelraRel._10_MEP.Eom.EomAuditCommand", "mep-eom-audit" },
            { "PelraRel._10_MEP.Eom.EomKoordCommand", "mep-eom-koord" },
            { "PelraRel._10_MEP.Eom.EomYoritishCommand", "mep-eom-yoritish" },
            { "PelraRel._10_MEP.Eom.EomProxodkaCommand", "mep-eom-proxodka" },
            { "PelraRel._10_MEP.KanalOlcham.KanalOlchamCommand", "mep-kanal-olcham" },
            { "PelraRel._10_MEP.Kolliziya.KolliziyaCommand", "mep-kolliziya" },

            { "PelraRel._10_MEP.MepSmeta.MepSmetaCommand", "mep-smeta" },

            { "PelraRel._10_MEP.Otmetkalar.OtmetkalarCommand", "mep-otmetkalar" },
            { "PelraRel._10_MEP.Qiyalik.QiyalikCommand", "mep-qiyalik" },
            { "PelraRel._10_MEP.TeshikVazifasi.TeshikVazifasiCommand", "mep-teshik-vazifasi" },
            { "PelraRel._10_MEP.Spetsifikatsiya.MepSpecCommand", "mep-spetsifikatsiya" },
            { "PelraRel._10_MEP.TizimFiltrlari.TizimFiltrlariCommand", "mep-tizim-filtrlari" },
            { "PelraRel._10_MEP.Tizimlar.TizimlarCommand", "mep-tizimlar" },
            { "PelraRel._10_MEP.XonagaBoglash.XonagaBoglashCommand", "mep-xonaga-boglash" },
            { "PelraRel._09_Arxitektura.Teshiklar.Commands.TeshiklarCommand", "mep-teshiklar" },
            { "PelraRel._10_MEP.SuvSarfi.SuvSarfiCommand", "mep-suv-sarfi" },
            { "PelraRel._10_MEP.Stoyaklar.StoyaklarCommand", "mep-stoyaklar" },
            { "PelraRel._10_MEP.Tezlik.TezlikCommand", "mep-tezlik" },
            { "PelraRel._10_MEP.ShitSxema.ShitSxemaCommand", "mep-shit-sxema" },
            { "PelraRel._10_MEP.Rozetkalar.RozetkalarCommand", "mep-rozetkalar" },
            { "PelraRel._10_MEP.Svetilniklar.SvetilniklarCommand", "mep-svetilniklar" },


            { "PelraRel._07_ModelTekshiruvi.JoinOrder.JoinOrderCommand", "join-tartibi" },
            { "PelraRel.IFCHostMappingCommand", "ifc-host" },
            { "PelraRel._08_CDE.Commands.SendToCdeCommand", "cde-yuborish" },
            { "PelraRel._08_CDE.Commands.OpenFromCdeCommand", "cde-ochish" },
            { "PelraRel._08_CDE.Commands.CdeStatusCommand", "cde-status" },
            { "PelraRel._08_CDE.Commands.CdeLinksCommand", "cde-linklar" },
            { "PelraRel._08_CDE.Commands.CdeWorkPlanCommand", "cde-ish-rejasi" },
            { "PelraRel._08_CDE.Commands.NwcToCdeCommand", "cde-nwc-glb" },
            { "PelraRel._08_CDE.Commands.NwdToCdeCommand", "cde-nwd" },
            { "PelraRel._08_CDE.Commands.ZonesCommand", "cde-zahvatka" },
            { "PelraRel._08_CDE.Commands.ModelCheckCommand", "cde-tekshiruv" },
            { "PelraRel._08_CDE.Teshiklar.OpeningSendCommand", "cde-teshik-yuborish" },
            { "PelraRel._08_CDE.Teshiklar.OpeningReviewCommand", "cde-teshik-topshiriqlari" },
            { "PelraRel._08_CDE.Teshiklar.OpeningCutCommand", "cde-teshik-kesish" },

        };

        /// <summary>
        /// Form type short name (Type.Name, without namespace) to slug, checked before any
        /// namespace inference. Two forms with the same class name in different namespaces
        /// therefore get the same page.
        /// </summary>
        private static readonly Dictionary<string, string> FormToSlug = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "RebarSplitForm", "armatura-bolish" },
            { "ColumnGroupingForm", "kolonna-guruhi" },
            { "BulkParameterForm", "parametrlar-ommaviy" },
            { "DuplicateScheduleForm", "jadval-nusxa" },
            { "PositionForm", "pozitsiyalash" },
            { "SpetsifikatsiyaForm", "spetsifikatsiya" },
            { "PdfExportForm", "pdf-eksport" },
            { "ShtampForm", "shtamp" },
            { "SheetsFromExcelForm", "excel-varaqlar" },
            { "ViewAlignForm", "korinish-tekislash" },
            { "VedChertezhForm", "vedomost-chertezh" },
            { "VedOtdelkiForm", "vedomost-otdelka" },
            { "VedPeremychekForm", "vedomost-peremychka" },
            { "DwgModelForm", "dwg-model" },
            { "PeremychkaForm", "peremychka" },
            { "SerdechnikForm", "serdechnik" },
            { "ModelCheckerForm", "model-tekshiruvi" },
            { "FindReplaceForm", "topish-almashtirish" },
            { "MarkingForm", "markalash" },
            { "ExcelExportForm", "excel-eksport" },
            { "SheetDuplicatorForm", "varaq-nusxa" },
            { "DwgExportForm", "dwg-eksport" },
            { "OpeningSendForm", "cde-teshik-yuborish" },
            { "BatchExportForm", "paket-eksport" },
            { "OpeningReviewForm", "cde-teshik-topshiriqlari" },
            { "LiraModelForm", "lira-model" },
            { "LiraForm", "lira-revit" },
            { "LiraAlignForm", "lira-boglash" },
            { "LiraWallFloorsForm", "lira-devor-qavatlar" },
            { "LiraZoneForm", "lira-plita-zonalari" },
            { "ZinapoyaForm", "zinapoya" },
            { "KvartiraForm", "kvartirografiya" },
            { "TepForm", "tep" },
            { "PolForm", "pol-eksplikatsiya" },
            { "PolSettingsForm", "pol-eksplikatsiya" },
            { "ShnqDesignSettingsFormV24", "hisob-kolonna" },
        };

        /// <summary>
        /// Builds the page address. A null or empty slug gives the docs home page with only the
        /// language query. For example, slug "tep" yields BaseUrl + "/tep?lang=" + the current docs
        /// code. The slug is appended as given, with no escaping.
        /// </summary>
        public static string Url(string slug)
        {
            // Read on every call, so a language switch takes effect on the next help request
            // without rebuilding anything. Ribbon URLs are the exception: they keep whatever was
            // current when SetHelp ran.
            var lang = Lang.DocsCode;
            return BaseUrl + (string.IsNullOrEmpty(slug) ? "" : "/" + slug) + "?lang=" + lang;
        }

        /// <summary>
        /// Opens the page for a slug, or the home page for null, in the user's default browser.
        /// </summary>
        public static void Open(string slug)
        {
            try
            {
                // UseShellExecute lets the operating system choose the handler for the URL. Any
                // launch failure is ignored, so the user sees nothing when no browser can be
                // started.
                Process.Start(new ProcessStartInfo(Url(slug)) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets contextual help on every item in the given panels. Call it after the buttons have
        /// been created, since only the items present at that moment are visited.
        /// </summary>
        public static void ApplyRibbon(IEnumerable<RibbonPanel> panels)
        {
            foreach (RibbonPanel panel in panels)
            {
                IList<RibbonItem> items;
                try
                {
                    // A panel whose items cannot be read is skipped, and the remaining panels are
                    // still processed.
                    items = panel.GetItems();
                }
                catch
                {
                    continue;
                }

                foreach (RibbonItem item in items)
                {
                    ApplyItem(item);
                }
            }
        }

        /// <summary>
        /// Recursive per-item step: containers pass each child back through this method, and push
        /// buttons get a URL from their class name. The outer catch means an error on one item
        /// stops work only on that item.
        /// </summary>
        private static void ApplyItem(RibbonItem item)
        {
            if (item == null)
            {
                return;
            }

            try
            {
                // For a pulldown, every child button gets its own page first.
                if (item is PulldownButton pull)
                {
                    foreach (PushButton child in pull.GetItems())
                    {
                        ApplyItem(child);
                    }
                    // The pulldown itself has no command class, so a null slug points it at the
                    // docs home page.
                    SetHelp(item, null);
                    return;
                }

                // Children are handled the same way, but this branch sets no help on the container
                // item.
                if (item is SplitButton split)
                {
                    foreach (PushButton child in split.GetItems())
                    {
                        ApplyItem(child);
                    }
                    return;
                }

                if (item is PushButton button)
                {
                    string slug;
                    // When ClassName is null or missing from the table, slug stays null and the
                    // button falls back to the home page instead of being left without help.
                    ClassToSlug.TryGetValue(button.ClassName ?? "", out slug);
                    SetHelp(item, slug);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores the URL on the item for Revit's F1 handling. A failure for one item is ignored.
        /// </summary>
        private static void SetHelp(RibbonItem item, string slug)
        {
            try
            {
                item.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, Url(slug)));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Records which forms already have handlers. Its keys are held weakly, so entries do not
        /// keep a closed form alive and vanish once the form is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, object> Attached = new ConditionalWeakTable<Form, object>();

        /// <summary>
        /// Hooks F1 help, the image shortcut and, where possible, a title-bar help button onto a
        /// form. Calling it again for the same form does nothing, which prevents duplicate handlers
        /// that would open the page twice.
        /// </summary>
        public static void Attach(Form form)
        {
            if (form == null)
            {
                return;
            }
            if (Attached.TryGetValue(form, out _))
            {
                return;
            }
            Attached.Add(form, new object());

            // Resolved once from the form's type. It may be null, which later means the home page.
            string slug = SlugForForm(form.GetType());
            // Evaluated on every request, so a form implementing IHelpSlug can change its page
            // while open, for example per tab. A null or empty own slug falls back to the
            // type-based one.
            Func<string> current = () =>
            {
                string own = (form as IHelpSlug)?.HelpSlug;
                return string.IsNullOrEmpty(own) ? slug : own;
            };

            // HelpRequested fires when the user presses F1 in the form.
            form.HelpRequested += (s, e) =>
            {
                Open(current());
                // Marking the event handled stops WinForms from passing the request on to parent
                // controls.
                e.Handled = true;
            };
            try
            {
                // KeyPreview lets the form see key presses before the focused control does, so the
                // shortcut works wherever focus is.
                form.KeyPreview = true;
                form.KeyDown += (s, e) =>
                {
                    // Ctrl+Shift+F12 saves an image of the form. The returned path is ignored
                    // here.
                    if (e.Control && e.Shift && e.KeyCode == Keys.F12)
                    {
                        SaveFormImage(form);
                        e.Handled = true;
                    }
                };
            }
            catch
            {
            }
            // WinForms shows the title-bar help button only when both the maximize and minimize
            // boxes are off, so the button is added only in that case. BeginInvoke needs a window
            // handle, so a form that has no handle yet gets no button, but F1 still works.
            if (!form.MaximizeBox && !form.MinimizeBox && !form.HelpButton && form.IsHandleCreated)
            {
                try
                {
                    // The change is queued to the form's UI thread, where it runs after the
                    // current message finishes.
                    form.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            form.HelpButton = true;
                            // Because this handler is added inside the queued action, it is
                            // registered only when the button itself is being enabled.
                            form.HelpButtonClicked += (s, e) =>
                            {
                                Open(current());
                                // Cancelling stops WinForms from entering its question-mark cursor
                                // mode, so a click goes straight to the web page.
                                e.Cancel = true;
                            };
                        }
                        catch
                        {
                        }
                    }));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Renders the form to a PNG under the roaming application data folder and returns the file
        /// path, or null if any step fails, for example when the form has zero width or height and
        /// the bitmap cannot be created.
        /// </summary>
        public static string SaveFormImage(Form form)
        {
            try
            {
                string folder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "PelraRel", "shots");
                System.IO.Directory.CreateDirectory(folder);
                // The title feeds a short hash, so forms of the same type with different titles
                // get different files, while the same title and language overwrite the earlier
                // image.
                string title = form.Text ?? string.Empty;
                unchecked
                {
                    // A 31-multiplier string hash that is allowed to wrap. Example: for title
                    // "Ab", 0*31+65 gives 65, then 65*31+98 gives 2113, which becomes "2113". An
                    // empty title gives "0000".
                    int hash = 0;
                    foreach (char c in title)
                    {
                        hash = hash * 31 + c;
                    }
                    // The file name is the type name, the hash reduced to four digits, and the
                    // language code. The uint cast keeps the remainder non-negative after the hash
                    // wraps.
                    string path = System.IO.Path.Combine(
                        folder, form.GetType().Name + "_" + ((uint)hash % 10000).ToString("0000") + "_" + Lang.Code + ".png");
                    // The bitmap covers the form's full outer size, window frame included, and is
                    // disposed once saved.
                    using (var bmp = new System.Drawing.Bitmap(form.Width, form.Height))
                    {
                        form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    // An audible cue that the save worked. Machines that cannot beep just skip it.
                    try { Console.Beep(); }
                    catch { }
                    return path;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Finds a page for a form type. Returns null when nothing fits, which Url turns into the
        /// home page.
        /// </summary>
        public static string SlugForForm(Type formType)
        {
            if (formType == null)
            {
                return null;
            }

            string slug;
            // An explicit FormToSlug entry always wins over the namespace inference below.
            if (FormToSlug.TryGetValue(formType.Name, out slug))
            {
                return slug;
            }

            // A null namespace becomes a single empty segment, which matches no key, so the result
            // is null.
            string[] formParts = (formType.Namespace ?? "").Split('.');
            int best = 0;
            var matches = new List<string>();
            foreach (var kv in ClassToSlug)
            {
                // The last segment of a key is the class name, so only its namespace segments are
                // compared.
                string[] commandParts = kv.Key.Split('.');
                int matched = 0;
                // Counts how many leading segments the form's namespace shares with this key. For
                // example, PelraRel._10_MEP.Kabel.Ui against PelraRel._10_MEP.Kabel.KabelCommand
                // stops at 3, because the key has only three namespace segments.
                while (matched < formParts.Length
                    && matched < commandParts.Length - 1
                    && formParts[matched] == commandParts[matched])
                {
                    matched++;
                }
                // A deeper match discards the slugs collected at shallower depths. In the example
                // above, only the Kabel key reaches depth 3, so the result is "mep-kabel-jurnali".
                if (matched > best)
                {
                    best = matched;
                    matches.Clear();
                    matches.Add(kv.Value);
                }
                else if (matched == best && matched > 0)
                {
                    // Equal-depth keys are collected so the final check can tell whether they
                    // agree on a slug. Keys with no shared segment are never collected.
                    matches.Add(kv.Value);
                }
            }

            // The namespace must share at least three leading segments with a command key, and
            // every key at that best depth must agree on one slug; otherwise null is returned so
            // the caller falls back to the docs home page. Example: a form in
            // PelraRel._10_MEP.Eom.Ui shares four segments with all Eom keys, but those keys point
            // to several slugs, so no slug is chosen.
            return best >= 3 && matches.Distinct().Count() == 1 ? matches[0] : null;
        }
    }
}
