using System;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.SPOT.Automation.Common;
using Microsoft.SPOT.Automation.System.Common;
using Microsoft.Build.BuildEngine;
using System.Collections.Generic;

namespace ServiceController
{
    /// <summary>
    /// Fires one task once every event it lists has been seen, whatever their order; after firing
    /// it resets and waits for the full set again.
    /// </summary>
    public class AutomationEventHandler
    {
        private Dictionary<String, EventDescriptor> m_Events = new Dictionary<string, EventDescriptor>();
        private int m_EventCount = 0;
        /// <summary>
        /// Flags flip instead of being cleared: an event counts as seen when its Fired flag equals
        /// this value, and toggling it after firing marks every event unseen without touching each
        /// descriptor.
        /// </summary>
        private bool m_FiredState = true;
        private string m_Description;
        private TaskDescriptor m_TaskDescriptor;
        private MFEventArgs m_EventArgs = null;

        public virtual BuildItem BuildItem
        {
            set
            {
                // BuildItem data could expect:
                // <HandlerInfo Description="Event Handler"> // Description is ignored for now
                //     <Events>
                //         <Event Name="PostBuildScript" Filter="AutomationTaskCompletedFilter">  // Filter is aditional filtering info.  AutomationTaskCompletedFilter does not require this
                //              <TaskDescription>BuildBranch\PostBuildScript</TaskDescription>  // Event specific data.  DataComparison requires TaskDescription, xml and Xpath nodes
                //              <Branch>BuildBranch<Branch>  Event or task specific.  AutomationTaskCompletedFilter uses the branch information
                //         </Event>
                //         <Event Name="TraceReady" Filter="AutomationTaskCompletedFilter">
                //              <TaskDescription>MFConfigAnalyzer\CaptureTraces</TaskDescription>
                //         </Event>
                //     </Events>
                //     <Task Filter="BuildBranch\TestScript" MachineName="TESTMACHINE01"/>
                // </HandlerInfo>

                // determine each child BuildTaskDescription node and add them to the build list
                m_Description = GetMetadata(value, "Description", true);
                // Events and Task are required, so a missing one throws ArgumentException and the
                // handler is never set up; BuildBranch is optional and may reach each
                // EventDescriptor as null.
                XmlDocument events = GetMetadataDocument(value, "Events", false);
                String branch = GetMetadata(value, "BuildBranch", true);

                foreach (XmlNode node in events.SelectNodes("Events/Event"))
                {
                    EventDescriptor eventNode = new EventDescriptor(node, branch);
                    // Keys are lowercased so EventHandler's lowercased names match; a duplicate
                    // event name throws ArgumentException from Dictionary.Add.
                    m_Events.Add(eventNode.Name.ToLower(), eventNode);
                }
         
                XmlDocument taskDescriptor = GetMetadataDocument(value, "Task", false);
                m_TaskDescriptor = new TaskDescriptor(taskDescriptor.SelectSingleNode("Task"));
            }
        }

        /// <summary>
        /// Wraps the raw metadata in an element of the same name so fragments with several siblings
        /// parse as one document. With optional true and no metadata, the text becomes
        /// "&lt;Name&gt;&lt;/Name&gt;", an empty root.
        /// </summary>
        protected XmlDocument GetMetadataDocument(BuildItem item, string metaDataName, bool optional)
        {
            string xml = String.Format("<{0}>{1}</{0}>", metaDataName, GetMetadata(item, metaDataName, optional));
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return document;
        }

        protected string GetMetadata(BuildItem item, string metaDataName, bool optional)
        {
            if (item.HasMetadata(metaDataName))
            {
                string value = item.GetEvaluatedMetadata(metaDataName);

                // filtering out namespace decalarations - Causes problems calling 
                // XMLDocument.SelectSingleNode().

                Regex regEx = new Regex(" xmlns=\"http://{0,1}[a-zA-Z0-9/.]*\"+");
                // Removes default namespace declarations so the plain XPath "Events/Event" and
                // "Task" still match; prefixed namespaces stay in place.
                value = regEx.Replace(value, "");
                return value;
            }
            else if (!optional)
                throw new ArgumentException(String.Format("AutomationEventHandler.GetMetadata: BuildItem does not contain \"{0}\" metadata", metaDataName));
            else
                return null;
        }

        /// <summary>
        /// Calls may come from several event sources, and nothing here takes a lock, so the count
        /// and merged args rely on the caller's threading.
        /// </summary>
        public virtual void EventHandler(string eventName, MFEventArgs args)
        {
            try
            {
                // normalize case of event name
                eventName = eventName.ToLower();

                // Events this handler does not list are ignored without error.
                if (!m_Events.ContainsKey(eventName))
                {
                    return;
                }

                // check for event filter definition
                if (!m_Events[eventName].Filter.EventFilter(eventName, args))
                {
                    return;
                }

                // let the other handlers know we have fired
                if (m_Events[eventName].Fired != m_FiredState)
                {
                    m_Events[eventName].Fired = m_FiredState;
                    ++m_EventCount;
                }

                // we have fired at least one event for this handler.  concatenate the eventargs lists
                // in case of multiple events
                if (m_EventArgs != null)
                {
                    // Args collect across the whole round, so the task sees the data from every
                    // event that led to it.
                    m_EventArgs = MFEventArgs.MergeLists(m_EventArgs, args);
                }
                else
                {
                    m_EventArgs = args;
                }

                // check to see if we have everything we need to fire this handler
                if (m_EventCount == m_Events.Count)
                {
                    // The same TaskInfo object is reused on every firing, so setting EventArgs
                    // replaces what the last firing set.
                    TaskInfo info = m_TaskDescriptor.Info;
                    info.TaskArgs.EventArgs = m_EventArgs;
                    ServiceControllerImpl.ExecuteTask(m_TaskDescriptor.MachineName, info);

                    // Reset for next event
                    m_EventCount = 0;
                    m_EventArgs = null;
                    // From here a Fired value equal to the old state means seen in the previous
                    // round, which counts as unseen now.
                    m_FiredState = !m_FiredState;  // toggle for next
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so one bad handler cannot stop other handlers
                // from receiving the event.
                LogUtil.WriteError(ServiceControllerImpl.Log, "Event Handler caught unhandled exception", ex);
            }

        }

        /// <summary>
        /// Names come back lowercased, as they were stored.
        /// </summary>
        public String[] EventNames
        {
            get
            {
                String[] events = new String[m_Events.Count];
                m_Events.Keys.CopyTo(events, 0);
                return events;
            }
        }

        public string TargetMachine
        {
            get
            {
                return m_TaskDescriptor.MachineName;
            }

            set
            {
                m_TaskDescriptor.MachineName = value;
            }
        }
    }
}
