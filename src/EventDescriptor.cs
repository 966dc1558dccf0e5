using System;
using System.Xml;
using Microsoft.SPOT.Automation.System.Common;

namespace ServiceController
{
    /// <summary>
    /// Filters the events of one name for a handler, or makes them; implemented by
    /// AutomationTaskCompletedFilter and ScheduledTask.
    /// </summary>
    interface IAutomationEventFilter
    {
        XmlNode FilterInfo { set; }
        bool EventFilter(string eventName, MFEventArgs eventArgs);
        EventDescriptor Event { set; }
        string BuildBranch { set; }
    }

    /// <summary>
    /// One Event node of a handler: its name, the filter class its Filter attribute names, and
    /// whether it was seen (see AutomationEventHandler.m_FiredState).
    /// </summary>
    class EventDescriptor
    {
        private string m_Name;
        private IAutomationEventFilter m_Filter;

        public EventDescriptor(XmlNode eventNode, string branch)
        {
            m_Name = eventNode.Attributes["Name"].Value;
            string filter = typeof(EventDescriptor).Namespace + "." + eventNode.Attributes["Filter"].Value;
            m_Filter = (IAutomationEventFilter)Activator.CreateInstance(Type.GetType(filter, true));
            m_Filter.Event = this;
            m_Filter.BuildBranch = branch;
            m_Filter.FilterInfo = eventNode;
        }

        public string Name
        {
            get { return m_Name; }
        }

        public IAutomationEventFilter Filter
        {
            get { return m_Filter; }
        }

        public bool Fired { get; set; }
    }

    /// <summary>
    /// The Task metadata of a handler: the machine it runs on and the task it sends, as its
    /// MachineName and Filter elements.
    /// </summary>
    class TaskDescriptor
    {
        private TaskInfo m_Info;

        public TaskDescriptor(XmlNode taskNode)
        {
            MachineName = taskNode.SelectSingleNode("MachineName").InnerText;
            m_Info = new TaskInfo(taskNode.SelectSingleNode("Filter").InnerText);
        }

        public string MachineName { get; set; }

        public TaskInfo Info
        {
            get { return m_Info; }
        }
    }
}
