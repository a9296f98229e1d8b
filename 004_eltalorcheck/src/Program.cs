/*
 * Entry point that hosts one eltalorcheck instance as a Windows service under the Service Control
 * Manager.
 */
using System.Configuration.Install;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;

namespace eltalorcheck
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new eltalorcheck() };
            // Blocks while the Service Control Manager dispatches start and stop requests to these
            // services.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
