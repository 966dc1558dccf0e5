using System;
using System.Xml;
using Microsoft.SPOT.Automation.System.Common;

namespace ServiceController
{
    /// <summary>
    /// Passes task-completed events whose Info and, if set, branch match the configured values,
    /// ignoring case.
    /// </summary>
    class AutomationTaskCompletedFilter : IAutomationEventFilter
    {
        private string m_taskDescription = null;
        private string m_branchInfo = null;

        private string GetInfo(XmlNode filterInfo, string info)
        {
            XmlNode node = filterInfo.SelectSingleNode(info);
            if (node == null)
            {
                return null;
            }

            // Stored lowercased; a missing node leaves the value null, which turns off that check.
            return node.InnerText.ToLower();
        }

        public XmlNode FilterInfo
        {
            set
            {
                // need task description info.
                m_taskDescription = GetInfo(value, "TaskDescription");

                // optional depending on task.  some tasks won't have branch info (could use disabled tasks)
                m_branchInfo = GetInfo(value, "Branch");
            }
        }

        public bool EventFilter(string eventName, MFEventArgs bArgs)
        {
            // Arguments standard
            if (bArgs == null)
            {
                return false;
            }

            // filter on TaskDescription
            if ((m_taskDescription != null) && (m_taskDescription.ToLower() != bArgs.Info.ToLower()))
            {
                return false;
            }

            // filter on branch
            if ((m_branchInfo != null) && (m_branchInfo.ToLower() != ((BuildEventArgs)bArgs).Branch.ToLower()))
            {
                return false;
            }

            return true;
        }

        public EventDescriptor Event
        {
            set { } // Ignore for this filter
        }

        public string BuildBranch
        {
            set { } // Ignore for this filter
        }
    }


}
