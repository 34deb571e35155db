/*
 * Installs a COM message filter on the calling thread so that calls to AutoCAD that the server
 * turns away as busy are retried instead of failing. Register puts this filter in place and keeps
 * the previous one. Dispose puts the previous filter back, and does so only once.
 */
namespace PelraRel
{
    using System;
    using System.Runtime.InteropServices;

    internal sealed class AcadMessageFilter : IOleMessageFilter, IDisposable
    {
        private const int RetryTimeoutMs = 120000;
        private IOleMessageFilter _old;
        private bool _registered;

        [DllImport("ole32.dll")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        internal static AcadMessageFilter Register()
        {
            AcadMessageFilter filter = new AcadMessageFilter();
            try
            {
                // On a nonzero result or an exception, the filter stays unregistered and Dispose
                // does nothing.
                if (CoRegisterMessageFilter(filter, out IOleMessageFilter previous) == 0)
                {
                    filter._old = previous;
                    filter._registered = true;
                }
            }
            catch
            {
            }
            return filter;
        }

        public void Dispose()
        {
            if (!_registered)
                return;
            _registered = false;
            try
            {
                CoRegisterMessageFilter(_old, out IOleMessageFilter _);
            }
            catch
            {
            }
        }

        int IOleMessageFilter.HandleInComingCall(int dwCallType, nint hTaskCaller, int dwTickCount, nint lpInterfaceInfo)
        {
            return 0;
        }

        int IOleMessageFilter.RetryRejectedCall(nint hTaskCallee, int dwTickCount, int dwRejectType)
        {
            // Reject type 2 is SERVERCALL_RETRYLATER: the call is retried after 250 ms until 120 s
            // have passed; returning -1 cancels it, so the call then fails for the caller.
            if (dwRejectType == 2 && dwTickCount < RetryTimeoutMs)
                return 250;
            return -1;
        }

        int IOleMessageFilter.MessagePending(nint hTaskCallee, int dwTickCount, int dwPendingType)
        {
            // 2 is PENDINGMSG_WAITDEFPROCESS, so default message handling goes on while an
            // outgoing call waits.
            return 2;
        }
    }
}
