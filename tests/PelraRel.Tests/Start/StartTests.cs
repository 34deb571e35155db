/*
 * Starts the add-in's App on a freshly reset test host and checks its ribbon, the licence gate of
 * one command, and the cleanup done at shutdown. Start clears Host first, so ribbon, updater and
 * document state from earlier tests does not leak in, and it asserts OnStartup succeeded. Each
 * test then calls OnShutdown, either in finally or as its subject, so the bridge record and the
 * updater are released before the next Start.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI;
using PelraRel.Core.Ai;
using PelraRel.Core.Licensing;
using Xunit;

namespace PelraRel.Tests.Start
{
    public class StartTests
    {
        /// <summary>
        /// The expected panel names in ribbon order; the array comparison below fails if the order
        /// differs.
        /// </summary>
        private static readonly string[] Panels =
        {
            "PelraRel", "DWG → RVT", "Бошланғич элементлар", "Архитектура", "Арматуралаш", "Металл конструкциялар",
            "ЛИРА ҳисоби", "Модель текшируви", "Ҳужжатлар", "MEP", "CDE / СОД"
        };

        private static (App App, UIControlledApplication Ui) Start()
        {
            // Reset runs before App is built, so each test sees only the panels and buttons made
            // by this startup.
            Host.Reset();
            var app = new App();
            var ui = new UIControlledApplication(new ControlledApplication(Host.Application));
            Assert.Equal(Result.Succeeded, app.OnStartup(ui));
            return (app, ui);
        }

        [Fact]
        public void OnStartup_PutsEveryPanelOnThePelraRelTab_AndEveryButtonClassLoads()
        {
            var (app, ui) = Start();
            try
            {
                Assert.Contains("PelraRel", Host.Ribbon.Tabs);
                Assert.Equal(Panels, Host.Ribbon.PanelsOf("PelraRel").Select(p => p.Name).ToArray());
                var buttons = Host.Ribbon.Buttons().Select(b => b.Button).ToList();
                // Every button name must be distinct; names are used below to pick a single
                // button.
                Assert.Equal(buttons.Count, buttons.Select(b => b.Name).Distinct().Count());
                foreach (var b in buttons)
                {
                    // The type is loaded from the assembly path and class name stored on the
                    // button, just as the host would load it, and must implement IExternalCommand.
                    var type = Assembly.LoadFrom(b.AssemblyName).GetType(b.ClassName);
                    Assert.True(type != null && typeof(IExternalCommand).IsAssignableFrom(type), b.Name + " → " + b.ClassName);
                }
                // The Moduli files' own texts and classes reach the ribbon as they are written.
                var join = buttons.Single(b => b.Name == "BirlashtirishTartibi");
                Assert.Equal("Бирлаштириш\nтартиби", join.ItemText);
                Assert.Equal("PelraRel._07_ModelTekshiruvi.JoinOrder.JoinOrderCommand", join.ClassName);
                // The CDE opening-task buttons stay hidden while CDEModuli.TeshikCdeEnabled is false.
                Assert.DoesNotContain(buttons, b => b.ClassName.EndsWith("OpeningSendCommand", StringComparison.Ordinal));
            }
            finally { app.OnShutdown(ui); }
        }

        [Fact]
        public void PressingAButton_EndsAtTheLicencePrompt()
        {
            var (app, ui) = Start();
            try
            {
                // Deleting the licence file makes sure the command finds no licence and shows the
                // trial prompt.
                if (File.Exists(LicenseConfig.LicenseFile)) File.Delete(LicenseConfig.LicenseFile);
                Host.ActiveDocument = new Document("model");
                var pb = Host.Ribbon.Buttons().First(b => b.Button.Name == "BirlashtirishTartibi").Button;
                var cmd = (IExternalCommand)Activator.CreateInstance(Assembly.LoadFrom(pb.AssemblyName).GetType(pb.ClassName));
                string message = "";
                // DialogCloser closes the TrialPromptForm when it appears; Closed shows that it
                // did appear.
                using (var user = new DialogCloser<TrialPromptForm>())
                {
                    // The command returns Cancelled once the prompt is dismissed.
                    Assert.Equal(Result.Cancelled, cmd.Execute(new ExternalCommandData(Host.UIApplication), ref message, new ElementSet()));
                    Assert.True(user.Closed);
                }
            }
            finally { app.OnShutdown(ui); }
        }

        [Fact]
        public void OnShutdown_ReleasesTheBridgeAndTheOpeningUpdater()
        {
            var (app, ui) = Start();
            // The bridge record file is named by the current process id under the bridge's root
            // directory.
            string record = Path.Combine(AiBridgeServer.RootDirectory, "bridge-" + System.Diagnostics.Process.GetCurrentProcess().Id + ".json");
            Assert.True(File.Exists(record));
            // The updater is identified by the add-in id and a fixed Guid; the same id is checked
            // again after shutdown.
            Assert.True(UpdaterRegistry.IsUpdaterRegistered(new UpdaterId(ui.ActiveAddInId, new Guid("5F2B8D41-9C07-4E3A-A6D1-8B4E2C70F915"))));
            Assert.Equal(Result.Succeeded, app.OnShutdown(ui));
            Assert.False(File.Exists(record));
            Assert.False(UpdaterRegistry.IsUpdaterRegistered(new UpdaterId(ui.ActiveAddInId, new Guid("5F2B8D41-9C07-4E3A-A6D1-8B4E2C70F915"))));
        }
    }
}
