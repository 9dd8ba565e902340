/*
 * Lets a COM caller pick a file through a separate Phoenix.exe process and learn the result
 * through COM events. The constructor opens an IPC remoting channel named by a fresh GUID,
 * publishes an IPCClient instance there, and takes two named semaphores so both start with count
 * zero. ShowSelectFileDialog starts the process with that GUID on its command line, and works once
 * per instance. When the process exits, the semaphore that is signalled decides whether the
 * completed event fires with the proxy's SuccessPath or the canceled event fires.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Win32;
using System.Security.Permissions;

namespace ObvoTo
{
    [Guid("1D33BDC9-D749-4778-BBE1-A86A260568DE")]
    [ProgId("ObvoTo.Client")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IClientEvents))]
    [ComVisible(true)]
    [CLSCompliant(true)]
    public class Client : IClient
    {
        /// <summary>
        /// One value serves as the IPC port name, the remoted object URI and the suffix of both
        /// semaphore names.
        /// </summary>
        volatile string SessionGuid;

        System.Threading.Semaphore _SuccessIndicator;
        System.Threading.Semaphore _FailureIndicator;
        IpcServerChannel _IPCServer;
        IPCClient _Proxy;

        public Client()
        {
            SessionGuid = Guid.NewGuid().ToString();

            var channelProperties = new Hashtable();
            channelProperties["portName"] = SessionGuid;
            // Only the current Windows account may connect to the channel.
            channelProperties["authorizedGroup"] = WindowsIdentity.GetCurrent().User.Translate(typeof(NTAccount)).ToString();
            var serverProvider = new BinaryServerFormatterSinkProvider();
            // Low filtering limits which types the binary formatter will deserialize from incoming
            // calls.
            serverProvider.TypeFilterLevel = TypeFilterLevel.Low;

            _IPCServer = new IpcServerChannel(channelProperties, serverProvider);
            ChannelServices.RegisterChannel(_IPCServer, false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(IPCClient), SessionGuid, WellKnownObjectMode.Singleton);
            _Proxy = new IPCClient();
            // Publishing this particular instance means a SuccessPath set over IPC is the one read
            // in process_Exited.
            RemotingServices.Marshal(_Proxy, SessionGuid);

            // Each semaphore is created at count 1 and taken at once, leaving 0, so a later
            // zero-timeout wait succeeds only after someone releases it.
            _SuccessIndicator = new Semaphore(initialCount: 1, maximumCount: 1, name: "PhoenixDesktopSync" + SessionGuid + "-success");
            _SuccessIndicator.WaitOne();
            _FailureIndicator = new Semaphore(initialCount: 1, maximumCount: 1, name: "PhoenixDesktopSync" + SessionGuid + "-failure");
            _FailureIndicator.WaitOne();
        }

        public event ReportSelectionCompletedDelegate ReportSelectionCompleted;
        public event ReportSelectionCanceledDelegate ReportSelectionCanceled;

        public bool ShowSelectFileDialog(string applicationName)
        {
            // A second call returns false and raises no event.
            if (used)
                return false;
            used = true;

            try
            {
                // A missing key makes OpenSubKey return null, so GetValue throws and the catch
                // reports Code 2; a key without a Path value reports Code 1.
                var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Phoenix.exe\");
                var p = key.GetValue("Path");

                if (p == null)
                {
                    MessageBox.Show("Failed to locate ObvoTo Sync application. (Code 1)");
                    if (ReportSelectionCanceled != null)
                        ReportSelectionCanceled();
                    return false;
                }

                var process = new System.Diagnostics.Process();
                // Without this, Exited never fires and no result is reported.
                process.EnableRaisingEvents = true;
                // Spaces, tabs and quotes become underscores so the name stays one argument, e.g.
                // "My App" gives "/com <guid> My_App".
                process.StartInfo = new ProcessStartInfo(Path.Combine(p.ToString(), "Phoenix.exe"), @"/com " + SessionGuid + @" " + applicationName.Replace(" ", "_").Replace("\t", "_").Replace("\"", "_"));
                process.Exited += new EventHandler(process_Exited);
                process.Start();

                return true;
            }
            catch (Exception)
            {
                MessageBox.Show("Failed to locate ObvoTo Sync application. (Code 2)");
                if(ReportSelectionCanceled != null)
                    ReportSelectionCanceled();
                return false;
            }
        }

        private void process_Exited(object sender, EventArgs e)
        {
            // The channel is closed before reading the result, so the proxy takes no further
            // calls.
            ChannelServices.UnregisterChannel(_IPCServer);

            // Failure is tested first, so if both semaphores are signalled the selection counts as
            // canceled; if neither is, no event fires.
            if (_FailureIndicator.WaitOne(0, false))
            {
                if (ReportSelectionCanceled != null)
                    ReportSelectionCanceled();

                // Releasing the other semaphore puts its count back to 1 before the references are
                // dropped.
                _SuccessIndicator.Release();
                _SuccessIndicator = null;
                _FailureIndicator = null;
            }
            else
            {
                if (_SuccessIndicator.WaitOne(0, false))
                {
                    if (ReportSelectionCompleted != null)
                        ReportSelectionCompleted(_Proxy.SuccessPath);

                    _FailureIndicator.Release();
                    _FailureIndicator = null;
                    _SuccessIndicator = null;
                }
            }
        }

        private bool used = false;
    }

    [Guid("3126FC61-651E-487E-A78D-48926BD1015E")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [CLSCompliant(true)]
    public interface IClient
    {
        [DispId(1)]
        bool ShowSelectFileDialog(string applicationName);
    }

    [Guid("AE2242F6-AE23-4B8D-84AB-88505A5923B9")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [CLSCompliant(true)]
    public interface IClientEvents
    {
        [DispId(2)]
        void ReportSelectionCompleted(string path);

        [DispId(3)]
        void ReportSelectionCanceled();
    }

    /// <summary>
    /// These signatures match IClientEvents, which COM clients subscribe to.
    /// </summary>
    public delegate void ReportSelectionCompletedDelegate(string path);
    public delegate void ReportSelectionCanceledDelegate();


    [ComVisible(false)]    
    public class IPCClient : MarshalByRefObject
    {
        /// <summary>
        /// A null lease keeps the remoted object alive for as long as the external process runs.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Stays null unless set over the IPC channel before the process exits.
        /// </summary>
        public string SuccessPath
        {
            get;
            set;
        }
    }
}
