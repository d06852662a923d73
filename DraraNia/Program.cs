using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Windows.Forms;
using JaldaRel.Log;
using JaldaRel.Utils.SystemMonitor;

namespace DraraNia
{
    static class Program
    {
        // Where the running instance's main window is published for other instances.
        private const string PortName = "DraraNia";
        private const string ObjectUri = "SyncMainForm";

        /// <summary>
        /// Runs the main window until the program exits. A start with a configuration (a zip file)
        /// while another instance runs hands it to that instance and ends.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] != "/AutoStart" && HandOver(args[0]))
                return;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            SyncMainForm form = new SyncMainForm();
            Publish(form);
            Application.Run(form);
        }

        static void Publish(SyncMainForm form)
        {
            try
            {
                ChannelServices.RegisterChannel(new IpcServerChannel(PortName), false);
                RemotingServices.Marshal(form, ObjectUri, typeof(IFTIpcClient));
            }
            catch (Exception ex)
            {
                FTLog.Error(ex.Message);
            }
        }

        // false when no instance answers
        static bool HandOver(string configuration)
        {
            try
            {
                // named, as a process holds one channel a name
                ChannelServices.RegisterChannel(new IpcClientChannel(new Hashtable { { "name", PortName + " client" } }, null), false);
                IFTIpcClient running = (IFTIpcClient)Activator.GetObject(typeof(IFTIpcClient), "ipc://" + PortName + "/" + ObjectUri);
                running.UpdateConfigurationDiffInstance(configuration);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
