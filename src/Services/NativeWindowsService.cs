/*
 * Runs a worker delegate as a Windows service by calling advapi32 directly. Run hands a one-entry
 * service table to the service control dispatcher, which blocks and calls ServiceMain. ServiceMain
 * registers the control handler, reports start-pending and then running, and blocks on the worker
 * with a cancellation token. A stop control reports stop-pending and cancels that token. When the
 * worker ends, stopped is reported, with exit code 1 only if it threw something other than
 * cancellation; the local functions share the status handle and cancellation source through
 * closures.
 */
#nullable disable
namespace AlvaTix.CloudClient.Services;

using AlvaTix.CloudClient.Models;

using Opc.Ua;
using Opc.Ua.Client;

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

internal static class NativeWindowsService
{
    /// <summary>
    /// These match the Win32 service constants; stop is 1 both as an accepted-control flag and as a
    /// control code.
    /// </summary>
    private const int ServiceWin32OwnProcess = 0x00000010;
    private const int ServiceStartPending = 0x00000002;
    private const int ServiceStopPending = 0x00000003;
    private const int ServiceRunning = 0x00000004;
    private const int ServiceStopped = 0x00000001;
    private const int ServiceAcceptStop = 0x00000001;
    private const int ServiceControlStop = 0x00000001;
    /// <summary>
    /// Set as the Win32 exit code whenever a service-specific code is nonzero, telling the service
    /// manager to read ServiceSpecificExitCode.
    /// </summary>
    private const int ErrorServiceSpecificError = 1066;

    public static void Run(string serviceName, Func<CancellationToken, Task> worker)
    {
        // Stays zero until ServiceMain registers the handler.
        IntPtr statusHandle = IntPtr.Zero;
        CancellationTokenSource stopSource = null;
        ServiceControlHandler controlHandler = null;
        ServiceMainCallback callback = null;

        void ReportStatus(int state, int accepted = 0, int waitHint = 0, int serviceExitCode = 0)
        {
            // Before registration there is no handle to report through, so the update is dropped.
            if (statusHandle == IntPtr.Zero)
            {
                return;
            }

            // An exit code of 1 becomes Win32ExitCode 1066 with ServiceSpecificExitCode 1, while 0
            // leaves both at 0. CheckPoint is never set and stays 0.
            var status = new ServiceStatus
            {
                ServiceType = ServiceWin32OwnProcess,
                CurrentState = state,
                ControlsAccepted = accepted,
                WaitHint = waitHint,
                Win32ExitCode = serviceExitCode == 0 ? 0 : ErrorServiceSpecificError,
                ServiceSpecificExitCode = serviceExitCode,
            };
            SetServiceStatus(statusHandle, ref status);
        }

        int HandleControl(int control, int eventType, IntPtr eventData, IntPtr context)
        {
            if (control == ServiceControlStop)
            {
                // Accepts no further controls and gives a 30-second wait hint while the worker
                // winds down.
                ReportStatus(ServiceStopPending, 0, 30000);
                stopSource?.Cancel();
            }
            // Returns 0 for every control, including ones it does not act on.
            return 0;
        }

        void ServiceMain(int argc, IntPtr argv)
        {
            // Created before the handler is registered, so a stop control finds a source to
            // cancel.
            stopSource = new CancellationTokenSource();
            statusHandle = RegisterServiceCtrlHandlerEx(serviceName, controlHandler, IntPtr.Zero);
            ReportStatus(ServiceStartPending, 0, 30000);
            // Running is reported before the worker starts, so the service counts as started while
            // the worker is still initializing.
            ReportStatus(ServiceRunning, ServiceAcceptStop);
            int serviceExitCode = 0;
            try
            {
                // A stop cancels the token; the resulting cancellation lands in the first catch
                // and keeps the exit code at 0.
                worker(stopSource.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // Any other failure stops the service with an error code, so the service manager
                // can run its recovery actions.
                serviceExitCode = 1;
            }
            finally
            {
                // Stopped is reported however the worker ends; only a failure carries an exit code.
                ReportStatus(ServiceStopped, serviceExitCode: serviceExitCode);
                stopSource.Dispose();
            }
        }

        // Delegates are held in locals so the function pointers passed to native code keep a
        // managed reference.
        controlHandler = HandleControl;
        callback = ServiceMain;

        // The empty second entry terminates the table for the dispatcher.
        var table = new[]
        {
            new ServiceTableEntry
            {
                Name = serviceName,
                Callback = callback,
            },
            new ServiceTableEntry(),
        };

        // Blocks until the service has stopped, and fails when the process was not started by the
        // service manager.
        if (!StartServiceCtrlDispatcher(table))
        {
            throw new InvalidOperationException($"Unable to start Windows service dispatcher ({Marshal.GetLastWin32Error()}).");
        }

        // Keep the unmanaged callback targets alive until SCM returns from the dispatcher call.
        GC.KeepAlive(callback);
        GC.KeepAlive(controlHandler);
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartServiceCtrlDispatcher(ServiceTableEntry[] serviceTable);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr RegisterServiceCtrlHandlerEx(string serviceName, ServiceControlHandler handler, IntPtr context);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetServiceStatus(IntPtr serviceStatusHandle, ref ServiceStatus serviceStatus);

    /// <summary>
    /// Marshaled as a string pointer followed by a function pointer, one entry of the native
    /// service table.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceTableEntry
    {
        public string Name;
        public ServiceMainCallback Callback;
    }

    private delegate void ServiceMainCallback(int argc, IntPtr argv);

    private delegate int ServiceControlHandler(int control, int eventType, IntPtr eventData, IntPtr context);

    /// <summary>
    /// Field order follows the Win32 service status layout, which the default sequential layout
    /// preserves.
    /// </summary>
    private struct ServiceStatus
    {
        public int ServiceType;
        public int CurrentState;
        public int ControlsAccepted;
        public int Win32ExitCode;
        public int ServiceSpecificExitCode;
        public int CheckPoint;
        public int WaitHint;
    }
}
