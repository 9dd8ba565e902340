// Stand-in for Phoenix.exe, the ObvoTo Sync application: picks a file and hands its path back to ObvoTo.Client.
using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using System.Windows.Forms;

using ObvoTo;

namespace Phoenix
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var session = args[1];
            var dialog = new OpenFileDialog();
            dialog.Title = args[2];

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                ChannelServices.RegisterChannel(new IpcClientChannel(), false);
                var proxy = (IPCClient)Activator.GetObject(typeof(IPCClient), "ipc://" + session + "/" + session);
                proxy.SuccessPath = dialog.FileName;
                Semaphore.OpenExisting("PhoenixDesktopSync" + session + "-success").Release();
            }
            else
            {
                Semaphore.OpenExisting("PhoenixDesktopSync" + session + "-failure").Release();
            }
        }
    }
}
