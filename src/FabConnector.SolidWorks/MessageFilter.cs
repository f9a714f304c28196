using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace FabConnector.SolidWorks
{
    /// <summary>
    /// Registers an OLE message filter for the add‑in's main STA thread.
    ///
    /// Many SolidWorks COM entry points (modal dialogs, blocking API calls)
    /// pump messages while they execute.  When that happens Windows can deliver
    /// the add‑in's own "run this work" message back onto the call stack.  The
    /// default filter behaviour answers such a re‑entrant call with
    /// RPC_E_CALL_REJECTED, which surfaces as an intermittent
    /// "Call was rejected by callee" from an inner SolidWorks call even though
    /// SolidWorks itself is perfectly healthy.
    ///
    /// This filter makes the add‑in's thread accept incoming calls while it is
    /// busy, and retries rejected outgoing calls for a bounded time — the
    /// recommended recipe for COM add‑ins.  Disposing it restores the filter
    /// that was registered before.
    /// </summary>
    internal sealed class MessageFilter : IOleMessageFilter, IDisposable
    {
        private readonly IOleMessageFilter _previous;
        private readonly bool _registered;

        // CoRegisterMessageFilter is exported from ole32.  If the call fails,
        // the add‑in simply degrades to default message‑filter behaviour.
        [DllImport("ole32.dll", EntryPoint = "CoRegisterMessageFilter")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        private MessageFilter()
        {
            try
            {
                // COM only accepts a message filter on a single-threaded apartment thread, and any
                // HRESULT other than S_OK leaves the filter unregistered.
                int hr = CoRegisterMessageFilter(this, out _previous);
                _registered = hr == 0;
            }
            catch
            {
                _registered = false;
            }
        }

        /// <summary>Installs the filter when called on the STA main thread; returns an inert no‑op otherwise.</summary>
        public static IDisposable Register()
        {
            // Filters do not apply to multithreaded apartments, so other threads get a no-op, and
            // callers can dispose the result either way.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                return new Nothing();
            return new MessageFilter();
        }

        /// <summary>Restores whatever filter was registered before ours.</summary>
        public void Dispose()
        {
            // If our own registration failed, re-registering here would replace whatever filter is
            // currently installed.
            if (!_registered) return;
            try
            {
                CoRegisterMessageFilter(_previous, out _);
            }
            catch { }
        }

        // ── IOleMessageFilter ─────────────────────────────────────────────

        int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            // Always accept a call arriving while we are busy in our own work.
            const int SERVERCALL_ISHANDLED = 0;
            return SERVERCALL_ISHANDLED;
        }

        int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            // If the callee says "busy", wait a beat and retry; for anything
            // else give up at once so real errors still surface promptly.
            const int SERVERCALL_RETRYLATER = 2;
            const int RetryIntervalMs = 250;
            const int MaxRetryWindowMs = 60 * 1000;  // total budget per outstanding call
            // dwTickCount counts milliseconds since the call was first made, so retrying every 250
            // ms continues until 60 s have passed, about 240 attempts.
            if (dwRejectType == SERVERCALL_RETRYLATER && dwTickCount < MaxRetryWindowMs)
                return RetryIntervalMs;
            // A negative return makes COM fail the outgoing call with the rejection error.
            return -1;  // cancel the call
        }

        int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        {
            // Dispatch the pending message rather than abort the outgoing call.
            const int PENDINGMSG_WAITDEFPROCESS = 2;
            return PENDINGMSG_WAITDEFPROCESS;
        }

        /// <summary>
        /// Returned on non-STA threads so that callers can always wrap Register in a using block.
        /// </summary>
        private sealed class Nothing : IDisposable
        {
            public void Dispose() { }
        }
    }
}
