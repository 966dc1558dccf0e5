// Stand-in for the tools on the other side of the service controller, which can't be had here:
// the build lab scripts that raise events and the machine controller of a test machine.
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Threading;
using Microsoft.SPOT.Automation.System.Common;

namespace AutomationClient
{
    static class Program
    {
        // the ports of the service's AutomationSystem.proj
        const string ServiceUrl = "http://localhost:8085/ServiceControllerService.soap";
        const int MachineControllerPort = 8086;

        static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "controller")
            {
                ChannelServices.RegisterChannel(new HttpChannel(MachineControllerPort), false);
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(MachineController),
                    "MachineControllerService.soap", WellKnownObjectMode.Singleton);
                Console.WriteLine("Machine controller listening on port {0}", MachineControllerPort);
                Thread.Sleep(Timeout.Infinite);
            }

            ChannelServices.RegisterChannel(new HttpClientChannel(), false);
            IServiceController service = (IServiceController)Activator.GetObject(typeof(IServiceController), ServiceUrl);
            try
            {
                if (args.Length >= 2 && args[0] == "event")
                {
                    MFEventArgs eventArgs = null;
                    if (args.Length == 4)
                    {
                        eventArgs = new BuildEventArgs { Branch = args[3] };
                    }
                    else if (args.Length == 3)
                    {
                        eventArgs = new MFEventArgs();
                    }
                    if (eventArgs != null)
                    {
                        eventArgs.Info = args[2];
                    }
                    service.OnAutomationEvent(args[1], eventArgs);
                }
                else if (args.Length == 2 && args[0] == "add")
                {
                    service.AddMachineController(args[1]);
                }
                else if (args.Length == 2 && args[0] == "remove")
                {
                    service.RemoveMachineController(args[1]);
                }
                else if (args.Length == 3 && args[0] == "status")
                {
                    service.UpdateMachineController(args[1], (IMachineControllerStatus)Enum.Parse(typeof(IMachineControllerStatus), args[2], true));
                }
                else
                {
                    Console.Error.WriteLine("usage: AutomationClient.exe event NAME [INFO [BRANCH]] | add MACHINE | remove MACHINE");
                    Console.Error.WriteLine("       | status MACHINE Started|Available|ShuttingDown | controller");
                    return 2;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            return 0;
        }
    }

    /// <summary>
    /// Prints each task the service controller sends and each Disconnect.
    /// </summary>
    class MachineController : MarshalByRefObject, IMachineController
    {
        public void ExecuteTask(TaskInfo info)
        {
            Console.WriteLine("Task type={0} description={1}", info.Type, info.Description);
            for (MFEventArgs args = info.TaskArgs.EventArgs; args != null; args = args.Next)
            {
                Console.WriteLine("  event info={0}", args.Info);
            }
        }

        public void Disconnect()
        {
            Console.WriteLine("Disconnect");
        }
    }
}
