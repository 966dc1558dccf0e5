/*
 * Pairs one automation event source with the handlers registered for it.
 */
using System;
using Microsoft.SPOT.Automation.System.Common;
using System.Xml;
using System.Timers;

namespace ServiceController
{
    class ScheduledTask : IAutomationEventFilter
    {
        /// <summary>
        /// Parsed Start value; once it has passed, daily schedules use only its time of day and
        /// weekly ones also its weekday.
        /// </summary>
        private DateTime m_StartTime;
        /// <summary>
        /// Milliseconds between main ticks after the first: 86,400,000 for daily, 604,800,000 for
        /// weekly, and -1 marks a one-time schedule.
        /// </summary>
        private long m_LongInterval;
        private EventDescriptor m_Event;
        private System.Timers.Timer m_TaskTimer = new System.Timers.Timer();

        /// <summary>
        /// Created only when both a positive repeat period and a positive repeat count are
        /// configured; stays null otherwise, and every repeat branch checks for that.
        /// </summary>
        private System.Timers.Timer m_RepeatTimer = null;
        private long m_RepeatInterval = -1;
        /// <summary>
        /// Repeats already sent in the current window; m_RepeatDuration is a count of repeat ticks,
        /// not a time.
        /// </summary>
        private long m_RepeatCount = 0;
        private long m_RepeatDuration = 0;

        public ScheduledTask()
        {
            m_TaskTimer.Elapsed += new System.Timers.ElapsedEventHandler(m_TaskTimer_Elapsed);
        }

        /// <summary>
        /// Returns the node's inner text, returns null when the node is missing and optional, and
        /// throws ArgumentException when it is missing and required.
        /// </summary>
        private string GetInfo(XmlNode filterInfo, string info, bool optional)
        {
            XmlNode node = filterInfo.SelectSingleNode(info);
            if (node == null)
            {
                if (optional)
                {
                    return null;
                }

                throw new ArgumentException("ScheduledTask requires " + info + " data in the FilterInfo XML");
            }

            return node.InnerText;
        }

        void m_TaskTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            EventQueue queue = EventQueue.Instance;
            string eventName = m_Event.Name;
            MFEventArgs args = new MFEventArgs();
            args.Info = e.SignalTime.ToLongDateString() + " " + e.SignalTime.ToLongTimeString();

            queue.Enqueue(eventName, args);

            if (m_LongInterval < 0)
            {
                // one time event generator
                m_TaskTimer.Enabled = false;
            }
            else
            {
                // After the first, shorter alignment interval, the timer keeps firing every full
                // day or week.
                m_TaskTimer.Interval = m_LongInterval;
            }

            if (m_RepeatTimer != null)
            {
                // Each main tick restarts the repeat window: the count starts from zero and the
                // first wait is a full period, so repeats land one, two, and so on up to Duration
                // periods after the tick.
                m_RepeatCount = 0;

                m_RepeatTimer.Interval = m_RepeatInterval;
                m_RepeatTimer.Enabled = true;
            }
        }

        void m_RepeatTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // signal event queue with short count
            EventQueue queue = EventQueue.Instance;
            string eventName = m_Event.Name;
            MFEventArgs args = new MFEventArgs();
            args.Info = e.SignalTime.ToLongDateString() + " " + e.SignalTime.ToLongTimeString();

            queue.Enqueue(eventName, args);
            m_RepeatCount++;

            // Reset to the full period, because the first repeat interval may be a remainder
            // computed when the schedule was set up mid-window.
            m_RepeatTimer.Interval = m_RepeatInterval;
            // With Duration 3 this timer fires three times after each main tick, then stays off
            // until the main timer restarts it.
            if (m_RepeatCount >= m_RepeatDuration)
            {
                m_RepeatTimer.Enabled = false;
            }
        }

        public XmlNode FilterInfo
        {
            set
            {
                XmlNode node = value.SelectSingleNode("Schedule/Frequency");
                if (node == null)
                {
                    throw new ArgumentException(String.Format("Scheduled Task \"{0}\" does not contain a Frequency description.", m_Event.Name));
                }
                if (node.Attributes["Value"] == null)
                {
                    throw new ArgumentException(String.Format("Scheduled Task \"{0}\" Frequency description does not contain a Value attribute.", m_Event.Name));
                }
                String frequency = node.Attributes["Value"].Value.ToLower();
                if (node.Attributes["Start"] == null)
                {
                    throw new ArgumentException(String.Format("Scheduled Task \"{0}\" Frequency description does not contain a Start attribute.", m_Event.Name));
                }
                m_StartTime = DateTime.Parse(node.Attributes["Start"].Value);

                // repeat processing
                node = value.SelectSingleNode("Schedule/Repeat");
                if (node != null)
                {
                    if (node.Attributes["Period"] != null)
                    {
                        // Period is given in whole minutes and kept in milliseconds, so 15 becomes
                        // 900,000.
                        m_RepeatInterval = (long)new TimeSpan(0, int.Parse(node.Attributes["Period"].Value), 0).TotalMilliseconds;
                    }
                    if (node.Attributes["Duration"] != null)
                    {
                        m_RepeatDuration = long.Parse(node.Attributes["Duration"].Value);
                    }
                }
                if ((m_RepeatInterval > 0) && (m_RepeatDuration > 0))
                {
                    m_RepeatTimer = new Timer();
                    m_RepeatTimer.Elapsed += new ElapsedEventHandler(m_RepeatTimer_Elapsed);
                }

                // enable flag
                node = value.SelectSingleNode("Schedule/Enabled");
                // A missing Enabled node means enabled; Boolean.Parse accepts only true or false
                // text, in any case, and throws otherwise.
                bool enabled = true;
                bool repeatEnable = false;
                if (node != null)
                {
                    enabled = Boolean.Parse(node.InnerText);
                }

                // figure out times
                DateTime now = DateTime.Now;
                if (frequency == "onetime")
                {
                    // A one-time start already in the past leaves both timers disabled, because a
                    // new Timer starts disabled.
                    if (m_StartTime < now)
                        // nothing to do here now...
                        return;

                    m_TaskTimer.Interval = m_StartTime.Subtract(now).TotalMilliseconds;

                    m_LongInterval = -1;
                }
                else if (frequency == "daily")
                {
                    DateTime start;

                    if (m_StartTime < now)
                    {
                        // Picks the most recent past occurrence of the start time: yesterday if
                        // today's has not come yet, otherwise today. With a 02:00 start and now at
                        // 10:00, the occurrence is today at 02:00, so the next tick is 16 hours
                        // away.
                        if (now.TimeOfDay < m_StartTime.TimeOfDay)
                        {
                            start = DateTime.Today.AddDays(-1.0);
                            start = start.AddTicks(m_StartTime.TimeOfDay.Ticks);
                        }
                        else
                        {
                            start = DateTime.Today;
                            start = start.AddTicks(m_StartTime.TimeOfDay.Ticks);
                        }

                        // this will have to do...
                        m_TaskTimer.Interval = start.AddDays(1.0).Subtract(now).TotalMilliseconds;

                        // If now is still inside the repeat window after that occurrence, the
                        // repeats resume mid-window. With Period 60, Duration 12 and a 02:00
                        // start, at 10:30 delta is 8.5 hours. The first repeat then waits the 30
                        // minutes left in the period, and the count starts at 8, so repeats go out
                        // at 11:00 through 14:00.
                        if (start.AddMilliseconds(m_RepeatDuration * m_RepeatInterval) > now && m_RepeatTimer != null)
                        {
                            long delta = (long)now.Subtract(start).TotalMilliseconds;

                            m_RepeatTimer.Interval = m_RepeatInterval - (delta % m_RepeatInterval);
                            m_RepeatCount = delta / m_RepeatInterval;
                            repeatEnable = true;
                        }
                    }
                    else
                    {
                        m_TaskTimer.Interval = m_StartTime.Subtract(now).TotalMilliseconds;
                    }

                    m_LongInterval = (long)new TimeSpan(24, 0, 0).TotalMilliseconds;
                }
                else if (frequency == "weekly")
                {
                    if (m_StartTime < now)
                    {
                        // Counts the days back to the most recent day with the start's weekday.
                        // For a Monday start on a Wednesday, (7 + 3 - 1) % 7 = 2, so it goes two
                        // days back; the added 7 keeps the difference from going negative.
                        int change = -((7 + (now.DayOfWeek - m_StartTime.DayOfWeek)) % 7);
                        DateTime start = DateTime.Today.AddDays(change);
                        start = start.AddTicks(m_StartTime.TimeOfDay.Ticks);

                        // On the start's weekday but before its time of day, that occurrence is
                        // still ahead, so the one a week earlier is used.
                        if (start > now)
                        {
                            start = start.AddDays(-7);
                        }

                        // this will have to do
                        m_TaskTimer.Interval = start.AddDays(7.0).Subtract(now).TotalMilliseconds;

                        if (start.AddMilliseconds(m_RepeatDuration * m_RepeatInterval) > now && m_RepeatTimer != null)
                        {
                            long delta = (long)now.Subtract(start).TotalMilliseconds;

                            m_RepeatTimer.Interval = m_RepeatInterval - (delta % m_RepeatInterval);
                            m_RepeatCount = delta / m_RepeatInterval;
                            repeatEnable = true;
                        }
                    }
                    else
                    {
                        m_TaskTimer.Interval = m_StartTime.Subtract(now).TotalMilliseconds;
                    }

                    m_LongInterval = (long)new TimeSpan(7, 0, 0, 0).TotalMilliseconds;
                }
                else
                {
                    throw new ArgumentException(String.Format("Scheduled Task \"{0}\" Unsupported Frequency Value \"{1}\"", m_Event.Name, frequency));
                }

                m_TaskTimer.Enabled = enabled;

                if (m_RepeatTimer != null)
                {
                    m_RepeatTimer.Enabled = repeatEnable;
                }
            }
        }

        /// <summary>
        /// Always passes, because the timers themselves produce these events and there is nothing
        /// to filter.
        /// </summary>
        public bool EventFilter(string eventName, MFEventArgs eventArgs)
        {
            // Unused for this, filtering happens on timer events
            return true;
        }

        public EventDescriptor Event
        {
            set { m_Event = value; }
        }

        public string BuildBranch
        {
            set { } // Ignore for this Filter
        }
    }
}
