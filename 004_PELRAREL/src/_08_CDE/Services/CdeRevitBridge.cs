using System;
using System.Collections.Concurrent;
using Autodesk.Revit.UI;

namespace PelraRel._08_CDE.Services
{
    /// <summary>
    /// CDE фон вазифалари (тармоқ жавоблари) Revit API'га фақат Revit оқимида мурожаат қилади:
    /// Post қилинган иш ExternalEvent орқали Revit бўш бўлганда бажарилади.
    /// </summary>
    public static class CdeRevitBridge
    {
        private static readonly ConcurrentQueue<Action<UIApplication>> Queue = new ConcurrentQueue<Action<UIApplication>>();
        private static ExternalEvent _event;

        /// <summary>Revit ишга тушганда (CDEModuli.Register) бир марта чақирилади.</summary>
        public static void Init()
        {
            if (_event == null) _event = ExternalEvent.Create(new Handler());
        }

        /// <summary>Ишни Revit оқимида бажариш учун навбатга қўяди; Init чақирилмаган бўлса — ҳеч нарса қилмайди.</summary>
        public static bool Post(Action<UIApplication> work)
        {
            if (_event == null || work == null) return false;
            Queue.Enqueue(work);
            _event.Raise();
            return true;
        }

        private sealed class Handler : IExternalEventHandler
        {
            public void Execute(UIApplication app)
            {
                while (Queue.TryDequeue(out Action<UIApplication> work))
                {
                    try { work(app); }
                    catch (Exception ex) { Core.Feedback.CrashReporter.Report("CdeRevitBridge", ex, "command", false); }
                }
            }

            public string GetName() => "PelraRel CDE";
        }
    }
}
