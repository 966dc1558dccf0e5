using System;

namespace Microsoft.SPOT.Automation.System.Common
{
    /// <summary>
    /// What build lab tools and machine controllers call on the service controller.
    /// </summary>
    public interface IServiceController
    {
        void OnAutomationEvent(String eventType, MFEventArgs eventArgs);
        void AddMachineController(string machineName);
        void RemoveMachineController(string machineName);
        void UpdateMachineController(String machine, IMachineControllerStatus status);
    }

    /// <summary>
    /// What the service controller calls on the machine controller of a target machine.
    /// </summary>
    public interface IMachineController
    {
        void ExecuteTask(TaskInfo info);
        void Disconnect();
    }

    public enum IMachineControllerStatus
    {
        Started,
        Available,
        ShuttingDown
    }

    /// <summary>
    /// The args of one automation event, linked through Next to the events raised with it.
    /// </summary>
    [Serializable]
    public class MFEventArgs
    {
        public string Info { get; set; }
        public MFEventArgs Next { get; set; }

        /// <summary>
        /// Returns a copy of a's list with b's appended; neither list is changed, since the same
        /// args reach every handler of an event.
        /// </summary>
        public static MFEventArgs MergeLists(MFEventArgs a, MFEventArgs b)
        {
            MFEventArgs head = (MFEventArgs)a.MemberwiseClone();
            MFEventArgs tail = head;
            while (tail.Next != null)
            {
                tail = tail.Next = (MFEventArgs)tail.Next.MemberwiseClone();
            }
            tail.Next = b;
            return head;
        }
    }

    [Serializable]
    public class BuildEventArgs : MFEventArgs
    {
        public string Branch { get; set; }
    }

    [Serializable]
    public class TaskArgs
    {
        public MFEventArgs EventArgs;
    }

    /// <summary>
    /// A task for a machine controller: its description (the update share for an update task),
    /// its type and assembly, and the args of the events that led to it.
    /// </summary>
    [Serializable]
    public class TaskInfo
    {
        private string m_Type;
        private string m_Description;
        private TaskArgs m_TaskArgs = new TaskArgs();

        public TaskInfo(string description)
        {
            m_Description = description;
        }

        public string Description
        {
            get { return m_Description; }
        }

        public string Type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        public string Assembly { get; set; }

        public TaskArgs TaskArgs
        {
            get { return m_TaskArgs; }
        }
    }
}
