/*
 * Registers a hidden dockable WPF panel and a single ExternalEvent whose handler runs queued jobs
 * on Revit's API thread. RequestContext, RunActions and RunReads each wrap their work and pass it
 * to RunOnRevit. That method enqueues the job on the shared handler queue and raises the event,
 * and on the next Execute the handler drains the queue in order. Register must run at startup;
 * until it succeeds, RunOnRevit returns false. AiPaneCommand shows or hides the panel through the
 * same PaneId.
 */
using System;
using System.Linq;
using System.Windows;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;

namespace PelraRel.Core.Ai
{
    /// <summary>
    /// AI dockable pane: Revit'нинг ўнг томонига жойлашадиган панел. Revit API чақирувлари
    /// ExternalEvent орқали Revit оқимида бажарилади.
    /// </summary>
    public static class AiPane
    {
        /// <summary>
        /// The same id is used to register the pane and to look it up in AiPaneCommand, so both
        /// uses must share this exact value.
        /// </summary>
        public static readonly DockablePaneId PaneId =
            new DockablePaneId(new Guid("6E0B3C51-6A2F-4C8B-9B62-2B7E1D4A9C35"));

        // Held as object so that AiPane loads where WPF is missing (the bridge runs through it).
        private static object _panel;
        /// <summary>
        /// _event and _handler stay null until Register succeeds, and RunOnRevit refuses work while
        /// either is null.
        /// </summary>
        private static ExternalEvent _event;
        private static JobHandler _handler;

        public static void Register(UIControlledApplication application)
        {
            try
            {
                _handler = new JobHandler();
                _event = ExternalEvent.Create(_handler);
                CreatePane(application);
            }
            catch (Exception ex)
            {
                CrashReporter.Report("AiPane.Register", ex, "ai", false);
            }
        }

        // The WPF panel is made in its own method, so that where WPF is missing the failure comes
        // inside Register's try and the external event above still stands.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void CreatePane(UIControlledApplication application)
        {
            var panel = new AiPanel();
            // _panel is set only after AiPanel has been constructed.
            _panel = panel;
            application.RegisterDockablePane(PaneId, "PelraRel AI", new Provider(panel));
        }

        /// <summary>Модел маълумотини Revit оқимида йиғиб, callback'га қайтаради (бўлмаса null).</summary>
        internal static void RequestContext(Action<string> callback)
        {
            // The callback gets null both when Build throws and when the event cannot be raised.
            if (!RunOnRevit(app => { string ctx = null; try { ctx = AiContext.Build(app); } catch { } callback(ctx); }))
                callback(null);
        }

        /// <summary>AI амалларини Revit оқимида бажаради ва натижани done'га беради.</summary>
        internal static bool RunActions(System.Collections.Generic.List<AiAction> actions, Action<string> done)
        {
            // An exception becomes a "✖ " message for done. When the event cannot be raised, done
            // is never called and only the returned false reports it.
            return RunOnRevit(app => { string s; try { s = AiActions.Run(app, actions, false); } catch (Exception ex) { s = "✖ " + ex.Message; } done(s); });
        }

        /// <summary>AI ўқиш сўровларини Revit оқимида бажаради ва натижаларни done'га беради.</summary>
        internal static bool RunReads(System.Collections.Generic.List<AiRead> reads, Action<System.Collections.Generic.List<AiToolResult>> done, out Action cancel)
        {
            // If reading fails, every request still gets a result with its own Id and Name that
            // carries the error text.
            return RunOnRevit(app => { System.Collections.Generic.List<AiToolResult> r; try { r = AiReads.Run(app, reads); } catch (Exception ex) { r = reads.Select(x => new AiToolResult { Id = x.Id, Name = x.Name, Content = "Хато: " + ex.Message }).ToList(); } done(r); }, out cancel);
        }

        internal static bool RunOnRevit(Action<UIApplication> work) { return RunOnRevit(work, out _); }

        /// <summary>
        /// The one-element array gives the queued job and the cancel delegate one shared flag.
        /// Cancelling only stops a job that has not started yet.
        /// </summary>
        internal static bool RunOnRevit(Action<UIApplication> work, out Action cancel)
        {
            // Cancel starts as a no-op so that callers can invoke it safely even after an early
            // false.
            cancel = () => { };
            if (_event == null || _handler == null) return false;
            bool[] cancelled = new bool[1];
            // The job is enqueued before Raise so that the handler finds it when Execute runs.
            _handler.Queue.Enqueue(app => { if (!cancelled[0]) work(app); });
            cancel = () => cancelled[0] = true;
            var req = _event.Raise();
            if (req == ExternalEventRequest.Accepted || req == ExternalEventRequest.Pending) return true;
            // A refused raise leaves the job in the queue but flagged, so a later Execute dequeues
            // it without running it.
            cancelled[0] = true;
            return false;
        }

        private sealed class Provider : IDockablePaneProvider
        {
            private readonly FrameworkElement _content;
            public Provider(FrameworkElement content) { _content = content; }
            public void SetupDockablePane(DockablePaneProviderData data)
            {
                data.FrameworkElement = _content;
                // The pane starts hidden and docks on the right when it is first shown.
                data.VisibleByDefault = false;
                data.InitialState = new DockablePaneState { DockPosition = DockPosition.Right };
            }
        }

        private sealed class JobHandler : IExternalEventHandler
        {
            public readonly System.Collections.Concurrent.ConcurrentQueue<Action<UIApplication>> Queue =
                new System.Collections.Concurrent.ConcurrentQueue<Action<UIApplication>>();
            public void Execute(UIApplication app)
            {
                // Draining continues until the queue is empty, including jobs added during the
                // drain, and one job's exception does not stop the ones after it.
                while (Queue.TryDequeue(out var job)) { try { job(app); } catch { } }
            }
            public string GetName() => "PelraRel AI";
        }
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.ReadOnly)]
    public sealed class AiPaneCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            // The license check runs first, and a refusal ends the command as Cancelled without
            // touching the pane.
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            try
            {
                var pane = commandData.Application.GetDockablePane(AiPane.PaneId);
                if (pane == null) { message = "PelraRel AI панели юкланмади. Revit'ни қайта ишга туширинг."; return Result.Failed; }
                // Each run of the command flips the pane's visibility.
                if (pane.IsShown()) pane.Hide(); else pane.Show();
                return Result.Succeeded;
            }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }
    }
}
