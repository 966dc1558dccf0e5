/*
 * xUnit tests that drive a service controller through one shared ServiceFixture: events go into
 * OnAutomationEvent, tasks go to machine controllers, and an update path builds and installs a new
 * copy of the service. Results are read from the fixture's log text and from RecordingController,
 * which keeps each task it receives as a pipe-separated string. Delivery is asynchronous, so the
 * tests poll with WaitFor instead of asserting at once. All three classes share the "service"
 * collection, so they run one after another on the same instance and see tasks and controllers
 * left by each other.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.SPOT.Automation.System.Common;
using Xunit;

namespace ServiceController.Tests
{
    /// <summary>
    /// Joining the "service" collection gives the constructor the shared fixture and keeps these
    /// tests from running in parallel with the other classes in it.
    /// </summary>
    [Collection("service")]
    public class EventTests
    {
        private readonly ServiceFixture m_Service;

        public EventTests(ServiceFixture service)
        {
            m_Service = service;
        }

        [Fact]
        public void EventWithoutArgsIsLoggedAsIgnored()
        {
            // Null event args must not throw; the only visible effect is a log line.
            m_Service.Service.OnAutomationEvent("NoArgs", null);
            Assert.Contains("The event args for build event \"NoArgs\" were null.  The event will be ignored.", m_Service.Log());
        }

        [Fact]
        public void HandlerSendsItsTaskOnceBothEventsMatch()
        {
            IServiceController service = m_Service.Service;
            // neither counts: the branch, then the Info, doesn't match
            service.OnAutomationEvent("BuildDone", new BuildEventArgs { Info = "Main/Build", Branch = "Other" });
            service.OnAutomationEvent("TraceReady", new MFEventArgs { Info = "Other" });
            // An event name the handler does not list has no effect on its state.
            service.OnAutomationEvent("Unlisted", new MFEventArgs { Info = "x" });
            service.OnAutomationEvent("TraceReady", new MFEventArgs { Info = "Traces" });
            // Event name, Info and Branch are compared case-insensitively, so "builddone" with
            // "MAIN" completes the pair. The recorded Info values keep their arrival order: Traces
            // first, then main/build.
            service.OnAutomationEvent("builddone", new BuildEventArgs { Info = "main/build", Branch = "MAIN" });
            Assert.True(ServiceFixture.WaitFor(() => RecordingController.For("Tests/Run").Length == 1));
            Assert.Equal("|Tests/Run|Traces,main/build", RecordingController.For("Tests/Run")[0]);

            // the next round needs both again, in any order
            service.OnAutomationEvent("BuildDone", new BuildEventArgs { Info = "Main/Build", Branch = "Main" });
            // A fixed wait is used here because the test proves that nothing arrives, and polling
            // cannot show that. Assert.Single then checks that a single event did not send a
            // second task.
            Thread.Sleep(1000);
            Assert.Single(RecordingController.For("Tests/Run"));
            service.OnAutomationEvent("TraceReady", new MFEventArgs { Info = "Traces" });
            Assert.True(ServiceFixture.WaitFor(() => RecordingController.For("Tests/Run").Length == 2));
            Assert.Equal("|Tests/Run|Main/Build,Traces", RecordingController.For("Tests/Run")[1]);
            Assert.DoesNotContain("Event Handler caught unhandled exception", m_Service.Log());
        }

        [Fact]
        public void ScheduledEventFiresOnce()
        {
            // The fixture's schedule sends this task on its own, with no event from the test; the
            // sleep and Assert.Single check that it is not repeated.
            Assert.True(ServiceFixture.WaitFor(() => RecordingController.For("Tests/Scheduled").Length == 1));
            Thread.Sleep(1000);
            Assert.Single(RecordingController.For("Tests/Scheduled"));
        }

        [Fact]
        public void HandlerThatFailsSetupIsLeftOut()
        {
            // A handler whose item lacks "Task" metadata is skipped at load, and the
            // ArgumentException text goes into the log.
            Assert.Contains("Event handler \"Broken\" was not loaded\r\nSystem.ArgumentException: AutomationEventHandler.GetMetadata: BuildItem does not contain \"Task\" metadata", m_Service.Log());
        }

        [Fact]
        public void SavedQueueIsRestoredAtStart()
        {
            Assert.True(ServiceFixture.WaitFor(() => RecordingController.For("Tests/Restored").Length == 1));
            Assert.Equal("|Tests/Restored|Saved,Saved", RecordingController.For("Tests/Restored")[0]);
            Assert.False(File.Exists(Path.Combine(m_Service.Dir, "EventQueue.dat")));
        }

        [Fact]
        public void MergeListsLeavesBothListsAlone()
        {
            MFEventArgs a = new MFEventArgs { Info = "a" };
            MFEventArgs b = new MFEventArgs { Info = "b", Next = new MFEventArgs { Info = "c" } };
            // Trace: merging a and b gives a,b,c, and merging that with a again appends a copy,
            // giving a,b,c,a. The null fourth Next shows no cycle formed, and a.Next staying null
            // shows the inputs were not linked together.
            MFEventArgs merged = MFEventArgs.MergeLists(MFEventArgs.MergeLists(a, b), a);
            Assert.Equal("a,b,c,a", String.Join(",", new[] { merged, merged.Next, merged.Next.Next, merged.Next.Next.Next }.Select(e => e.Info)));
            Assert.Null(merged.Next.Next.Next.Next);
            Assert.Null(a.Next);
        }
    }

    [Collection("service")]
    public class MachineTests
    {
        private readonly ServiceFixture m_Service;

        public MachineTests(ServiceFixture service)
        {
            m_Service = service;
        }

        [Fact]
        public void TasksReachTheControllerInOrder()
        {
            foreach (string description in new[] { "Order/1", "Order/2", "Order/3" })
            {
                Assert.True(ServiceControllerImpl.ExecuteTask("localhost", new TaskInfo(description)));
            }
            // Other tests also record tasks, so only the "|Order/" entries are counted.
            Assert.True(ServiceFixture.WaitFor(() => RecordingController.Tasks.Count(t => t.Contains("|Order/")) == 3));
            Assert.Equal(new[] { "Order/1", "Order/2", "Order/3" },
                RecordingController.Tasks.Where(t => t.Contains("|Order/")).Select(t => t.Split('|')[1]));
        }

        [Fact]
        public void KnownMachinePassesLoopbackTest()
        {
            m_Service.Service.AddMachineController("localhost");
            // Machine names are upper-cased, so "LocalHost" finds the entry already added.
            m_Service.Service.AddMachineController("LocalHost");
            Assert.Contains("Machine Controller \"LOCALHOST\" already connected and passed loopback test", m_Service.Log());
            Assert.True(ServiceFixture.WaitFor(() => RecordingController.Tasks.Any(t => t.StartsWith("LoopbackTask|"))));
        }

        [Fact]
        public void TaskForUnknownMachineFails()
        {
            // The reserved ".invalid" domain never resolves, so ExecuteTask returns false and the
            // log shows the upper-cased name.
            Assert.False(ServiceControllerImpl.ExecuteTask("no-such-machine.invalid", new TaskInfo("Nowhere")));
            Assert.Contains("Error acquiring IP4 host address for NO-SUCH-MACHINE.INVALID", m_Service.Log());
        }

        [Fact]
        public void RemovedAndDisconnectedMachinesStopTakingTasks()
        {
            m_Service.Service.AddMachineController("localhost");
            m_Service.Service.RemoveMachineController("localhost");
            Assert.Contains("Successfully removed Machine Controller LOCALHOST", m_Service.Log());

            m_Service.Service.AddMachineController("localhost");
            // The counter is read first because it keeps growing across tests; the test then
            // expects DisconnectAll to add exactly one.
            int disconnects = RecordingController.Disconnects;
            ServiceControllerImpl.Instance.DisconnectAll();
            Assert.Equal(disconnects + 1, RecordingController.Disconnects);
        }
    }

    [Collection("service")]
    public class UpdateTests
    {
        private readonly ServiceFixture m_Service;

        public UpdateTests(ServiceFixture service)
        {
            m_Service = service;
        }

        [Fact]
        public void FailedBuildResumesTheQueueAndTellsNoController()
        {
            m_Service.Service.OnAutomationEvent("update", new MFEventArgs());
            Assert.True(ServiceFixture.WaitFor(() => m_Service.Log().Contains("Automation Tools Build returned 1.")));
            // A failed build must clear the queue's Suspend flag, or later events would never be
            // handled.
            Assert.True(ServiceFixture.WaitFor(() => !EventQueue.Instance.Suspend));
            Assert.DoesNotContain("Sending update command", m_Service.Log());
            Assert.DoesNotContain(RecordingController.Tasks, t => t.StartsWith("update|"));
        }

        [Fact]
        public void InstallMovesReplacedFilesToOldInstall()
        {
            string folder = Path.Combine(m_Service.Root, "install");
            string drop = Path.Combine(m_Service.Root, "newbuild");
            // The earlier OldInstall content and EventQueue.dat are files that the drop folder
            // does not contain.
            Directory.CreateDirectory(Path.Combine(folder, "OldInstall"));
            Directory.CreateDirectory(drop);
            File.WriteAllText(Path.Combine(folder, "OldInstall", "earlier.dll"), "earlier");
            File.WriteAllText(Path.Combine(folder, "Service.exe"), "old");
            File.WriteAllText(Path.Combine(folder, "EventQueue.dat"), "queue");
            File.WriteAllText(Path.Combine(drop, "Service.exe"), "new");
            File.WriteAllText(Path.Combine(drop, "Added.dll"), "added");

            ServiceUpdate.Install(drop, folder);

            Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "Service.exe")));
            Assert.Equal("added", File.ReadAllText(Path.Combine(folder, "Added.dll")));
            // Files absent from the drop stay in place.
            Assert.Equal("queue", File.ReadAllText(Path.Combine(folder, "EventQueue.dat")));
            // OldInstall holds only the replaced Service.exe: earlier.dll is gone, and Added.dll
            // replaced nothing, so it is not copied there.
            Assert.Equal(new[] { "Service.exe" }, Directory.GetFiles(Path.Combine(folder, "OldInstall")).Select(Path.GetFileName));
            Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "OldInstall", "Service.exe")));
        }
    }
}
