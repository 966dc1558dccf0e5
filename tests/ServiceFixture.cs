/*
 * Sets up one running service shared by the tests of the service collection. The fixture points
 * the Mono event log, temp and PATH at its own temp root, picks a free port and writes a main
 * project with the handlers and update settings the tests use. It also saves a two-event queue for
 * start-up to restore and serves RecordingController. It then runs OnStart as the service manager
 * would and keeps a remoting proxy to the service. RecordingController's statics collect what the
 * service sends, and WaitFor lets tests poll for it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading;
using Microsoft.SPOT.Automation.System.Common;
using ServiceController;
using Xunit;

namespace ServiceController.Tests
{
    /// <summary>
    /// Starts the service once, in this process, on a main project file of the tests' own, with
    /// its event log in a folder and a recording machine controller served beside it.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "sc-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string Dir;
        public readonly IServiceController Service;

        const string Handlers = @"
    <HandlerInfo Include='Run'>
      <Description>Run</Description>
      <Events><![CDATA[
        <Event Name='BuildDone' Filter='AutomationTaskCompletedFilter'><TaskDescription>Main/Build</TaskDescription><Branch>Main</Branch></Event>
        <Event Name='TraceReady' Filter='AutomationTaskCompletedFilter'><TaskDescription>Traces</TaskDescription></Event>]]></Events>
      <Task><![CDATA[<Filter>Tests/Run</Filter><MachineName>localhost</MachineName>]]></Task>
    </HandlerInfo>
    <HandlerInfo Include='Restored'>
      <Description>Restored</Description>
      <Events><![CDATA[
        <Event Name='SavedBuild' Filter='AutomationTaskCompletedFilter'><TaskDescription>Saved</TaskDescription><Branch>Main</Branch></Event>
        <Event Name='SavedTrace' Filter='AutomationTaskCompletedFilter'><TaskDescription>Saved</TaskDescription></Event>]]></Events>
      <Task><![CDATA[<Filter>Tests/Restored</Filter><MachineName>localhost</MachineName>]]></Task>
    </HandlerInfo>
    <HandlerInfo Include='Scheduled'>
      <!-- no Description: it is optional -->
      <Events><![CDATA[
        <Event Name='Soon' Filter='ScheduledTask'><Schedule><Frequency Value='OneTime' Start='{0:s}'/></Schedule></Event>]]></Events>
      <Task><![CDATA[<Filter>Tests/Scheduled</Filter><MachineName>localhost</MachineName>]]></Task>
    </HandlerInfo>
    <HandlerInfo Include='Broken'>
      <Description>Broken</Description>
      <Events><![CDATA[<Event Name='BuildDone' Filter='AutomationTaskCompletedFilter'/>]]></Events>
    </HandlerInfo>";

        public ServiceFixture()
        {
            Dir = Path.Combine(Root, "service");
            Directory.CreateDirectory(Dir);
            // With local: Mono's EventLog keeps its entries as files under Root/log, which Log
            // reads back.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "log"));
            Environment.SetEnvironmentVariable("temp", Path.Combine(Root, "temp"));
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            // Prepending the stubs folder makes programs there be found ahead of any others of the
            // same name on PATH.
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));

            // Binding to port 0 lets the system pick a free port; the listener is stopped so the
            // service can take it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // the update's build fails
            File.WriteAllText(Path.Combine(Dir, "Fail.proj"),
                "<Project xmlns='http://schemas.microsoft.com/developer/msbuild/2003'><Target Name='Rebuild'><Error Text='broken'/></Target></Project>");
            // Both ports are set to the one port, on which this process serves both the service
            // and RecordingController. The Scheduled event's Start is four seconds from now,
            // written in the sortable s format, and the Broken handler has no Task element.
            File.WriteAllText(Path.Combine(Dir, "AutomationSystem.proj"), String.Format(
                "<Project xmlns='http://schemas.microsoft.com/developer/msbuild/2003'><PropertyGroup>" +
                "<ServiceControllerPort>{0}</ServiceControllerPort><MachineControllerPort>{0}</MachineControllerPort>" +
                "<BuildUpdateRoot>{1}</BuildUpdateRoot><BuildUpdateProject>Fail.proj</BuildUpdateProject>" +
                "<BuildUpdateDrop>{1}/drop</BuildUpdateDrop><BuildUpdateShare>update</BuildUpdateShare>" +
                "</PropertyGroup><ItemGroup>{2}</ItemGroup></Project>",
                port, Dir, String.Format(Handlers, DateTime.Now.AddSeconds(4))));

            // a queue saved by an update, to be restored at start
            EventQueue saved = (EventQueue)Activator.CreateInstance(typeof(EventQueue), true);
            // This instance comes from the private constructor and has its own dispatch thread
            // with no handlers, which would take both events and drop them; suspending it keeps
            // them queued for Save.
            saved.Suspend = true;
            saved.Enqueue("SavedBuild", new BuildEventArgs { Info = "Saved", Branch = "Main" });
            saved.Enqueue("SavedTrace", new MFEventArgs { Info = "Saved" });
            // EventQueue.dat in Dir is the file OnStart looks for beside the main project file.
            saved.Save(Path.Combine(Dir, "EventQueue.dat"));

            // Registered before OnStart, whose HttpChannel then serves it.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(RecordingController),
                "MachineControllerService.soap", WellKnownObjectMode.Singleton);
            // Set before OnStart because ProjectLoader.Load reads it; OnStart is protected, so it
            // is called through reflection.
            ProjectLoader.MainProjectFile = Path.Combine(Dir, "AutomationSystem.proj");
            MFServiceController service = new MFServiceController();
            typeof(MFServiceController).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(service, new object[] { new string[0] });
            Service = (IServiceController)Activator.GetObject(typeof(IServiceController),
                "http://localhost:" + port + "/ServiceControllerService.soap");
        }

        /// <summary>
        /// The text of every event log entry so far.
        /// </summary>
        public string Log()
        {
            return String.Join("\n", Directory.GetFiles(Path.Combine(Root, "log"), "*.log", SearchOption.AllDirectories)
                .Select(File.ReadAllText));
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                if (condition())
                {
                    return true;
                }
            }
            // One last check after the deadline, so a condition that turns true during the final
            // sleep still counts; the default 20 seconds gives about 200 checks.
            return condition();
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Records each task as "type|description|info,info" and counts Disconnect calls.
    /// </summary>
    public class RecordingController : MarshalByRefObject, IMachineController
    {
        /// <summary>
        /// Static because remoting creates the served singleton itself, so tests read what it
        /// records here.
        /// </summary>
        public static ConcurrentQueue<string> Tasks = new ConcurrentQueue<string>();
        public static int Disconnects = 0;

        public void ExecuteTask(TaskInfo info)
        {
            string infos = "";
            for (MFEventArgs args = info.TaskArgs.EventArgs; args != null; args = args.Next)
            {
                // With infos a and b, type T and description Tests/Run, the record is
                // T|Tests/Run|a,b; a null Type or Info adds an empty text.
                infos += (infos.Length > 0 ? "," : "") + args.Info;
            }
            Tasks.Enqueue(info.Type + "|" + info.Description + "|" + infos);
        }

        public void Disconnect()
        {
            // Interlocked, since remoting calls may arrive on different threads.
            Interlocked.Increment(ref Disconnects);
        }

        public static string[] For(string description)
        {
            // Matches the description field exactly.
            return Tasks.Where(t => t.Split('|')[1] == description).ToArray();
        }
    }

    /// <summary>
    /// xUnit builds one ServiceFixture for all test classes in the service collection and disposes
    /// it after the last of them.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
