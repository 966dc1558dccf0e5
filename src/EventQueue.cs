/*
 * Keeps one process-wide queue of named events and a table of handlers by event name. Enqueue adds
 * an event from any thread and pulses the single dispatch thread, which waits while the queue is
 * empty or suspended, takes events in arrival order and calls each handler registered for the
 * lowercased name. Save writes the queued events to a file and leaves them queued; Restore queues
 * a saved file's events again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Microsoft.SPOT.Automation.System.Common;

namespace ServiceController
{
    /// <summary>
    /// The event one AutomationEventContainer stands for.
    /// </summary>
    public class AutomationEventSource
    {
        public string Name;

        public AutomationEventSource(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// Queues automation events from any thread and hands each, in order, to the handlers
    /// registered for its name on one dispatch thread.
    /// </summary>
    class EventQueue
    {
        private static EventQueue m_Instance = new EventQueue();
        /// <summary>
        /// Besides holding the events, this object is the lock and the wait/pulse monitor that also
        /// guard m_Suspend.
        /// </summary>
        private Queue<KeyValuePair<string, MFEventArgs>> m_Queue = new Queue<KeyValuePair<string, MFEventArgs>>();
        // containers by lowercased event name
        private Dictionary<string, AutomationEventContainer> m_Containers = new Dictionary<string, AutomationEventContainer>();
        private bool m_Suspend = false;

        private EventQueue()
        {
            // With one dispatch thread, an event has gone through all its handlers before the next
            // is taken; as a background thread it does not keep the process alive.
            Thread dispatch = new Thread(Dispatch);
            dispatch.IsBackground = true;
            dispatch.Start();
        }

        public static EventQueue Instance
        {
            get { return m_Instance; }
        }

        public void Register(AutomationEventHandler handler)
        {
            lock (m_Containers)
            {
                foreach (string name in handler.EventNames)
                {
                    if (!m_Containers.ContainsKey(name))
                    {
                        AutomationEventContainer container = new AutomationEventContainer();
                        container.m_EventSource = new AutomationEventSource(name);
                        m_Containers.Add(name, container);
                    }
                    // A handler registered under several names sits in the container of each, so
                    // it is called for every one of those events.
                    m_Containers[name].m_RegisteredHandlers.Add(handler);
                }
            }
        }

        public void Enqueue(string eventName, MFEventArgs args)
        {
            lock (m_Queue)
            {
                m_Queue.Enqueue(new KeyValuePair<string, MFEventArgs>(eventName, args));
                Monitor.Pulse(m_Queue);
            }
        }

        /// <summary>
        /// While true, events stay queued and none is dispatched.
        /// </summary>
        public bool Suspend
        {
            get { return m_Suspend; }
            set
            {
                lock (m_Queue)
                {
                    m_Suspend = value;
                    // The pulse lets clearing Suspend start waiting events at once; setting it
                    // only makes the dispatcher check again and go back to waiting.
                    Monitor.Pulse(m_Queue);
                }
            }
        }

        public void Save(string file)
        {
            lock (m_Queue)
            {
                using (FileStream stream = File.Create(file))
                {
                    // ToArray copies the events, so the queue keeps them, and the lock stops an
                    // Enqueue from landing during the write.
                    new BinaryFormatter().Serialize(stream, m_Queue.ToArray());
                }
            }
        }

        /// <summary>
        /// Queues the events of a saved queue again, in order, and deletes the file.
        /// </summary>
        public void Restore(string file)
        {
            KeyValuePair<string, MFEventArgs>[] events;
            using (FileStream stream = File.OpenRead(file))
            {
                events = (KeyValuePair<string, MFEventArgs>[])new BinaryFormatter().Deserialize(stream);
            }
            foreach (KeyValuePair<string, MFEventArgs> item in events)
            {
                Enqueue(item.Key, item.Value);
            }
            // Reached only once every event was read and queued; a file that fails to open or
            // deserialize stays where it is.
            File.Delete(file);
        }

        private void Dispatch()
        {
            while (true)
            {
                KeyValuePair<string, MFEventArgs> item;
                lock (m_Queue)
                {
                    // A loop rather than one wait, since a pulse from Suspend can come while the
                    // queue is still empty or Suspend is still set.
                    while (m_Suspend || m_Queue.Count == 0)
                    {
                        Monitor.Wait(m_Queue);
                    }
                    item = m_Queue.Dequeue();
                }

                AutomationEventHandler[] handlers;
                lock (m_Containers)
                {
                    AutomationEventContainer container;
                    // An event whose lowercased name has no container is dropped.
                    if (!m_Containers.TryGetValue(item.Key.ToLower(), out container))
                    {
                        continue;
                    }
                    // The copy lets handlers run after the lock is released, so Register does not
                    // wait on a slow handler, and a handler added then sees only later events.
                    handlers = container.m_RegisteredHandlers.ToArray();
                }
                foreach (AutomationEventHandler handler in handlers)
                {
                    // Each handler gets the name as raised, not lowercased, and the same args
                    // object.
                    handler.EventHandler(item.Key, item.Value);
                }
            }
        }
    }
}
