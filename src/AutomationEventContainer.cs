using System.Collections.Generic;

namespace ServiceController
{
    /// <summary>
    /// Links one event source with the handlers registered for its events.
    /// </summary>
    public class AutomationEventContainer
    {
        public AutomationEventSource m_EventSource;
        public List<AutomationEventHandler> m_RegisteredHandlers = new List<AutomationEventHandler>();
    }
}
