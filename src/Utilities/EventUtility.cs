/*
 * Keeps a process-wide table of multicast handlers keyed by event type and name. Subscribing and
 * unsubscribing combine or remove delegates under a lock. Raising takes a snapshot under the same
 * lock and calls it outside the lock.
 */
using System.Collections.Generic;
using Brimerel.TriPlusII.Definitions;

namespace Brimerel.TriPlusII.Utilities
{
    /// <summary>
    /// Named events within the process. A handler is called with DataEventArgs whose Name is the
    /// event name.
    /// </summary>
    public static class EventUtility
    {
        private static readonly Dictionary<string, DataEventHandler> m_Handlers = new Dictionary<string, DataEventHandler>();

        public static void SubscribeEvent(eEventType type, string eventName, DataEventHandler handler)
        {
            lock (m_Handlers)
            {
                DataEventHandler current;
                // A missing key leaves current null, and null plus a handler gives just that
                // handler. The key is the type value's name, a colon and the event name.
                m_Handlers.TryGetValue(type + ":" + eventName, out current);
                m_Handlers[type + ":" + eventName] = current + handler;
            }
        }

        public static void UnsubscribeEvent(eEventType type, string eventName, DataEventHandler handler)
        {
            lock (m_Handlers)
            {
                DataEventHandler current;
                if (m_Handlers.TryGetValue(type + ":" + eventName, out current))
                {
                    // Removing the last handler leaves null stored under the key, which RaiseEvent
                    // treats as having no subscriber.
                    m_Handlers[type + ":" + eventName] = current - handler;
                }
            }
        }

        public static void RaiseEvent(eEventType type, string eventName, object sender, object data)
        {
            DataEventHandler handler;
            lock (m_Handlers)
            {
                m_Handlers.TryGetValue(type + ":" + eventName, out handler);
            }
            if (handler != null)
            {
                handler(sender, new DataEventArgs(eventName, data));
            }
        }
    }
}
