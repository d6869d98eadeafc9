using System;
using System.Collections.Generic;

namespace Web.Util
{
    /// <summary>
    /// In-memory message queue that wakes registered listeners when a message arrives.
    /// </summary>
    public class LongPollMessageQueue<T>
    {
        private readonly object m_lock = new object();
        private List<T> m_messages = new List<T>();
        private readonly List<Action> m_listeners = new List<Action>();

        /// <summary>
        /// Listeners are called on a snapshot and outside the lock, since a listener unregisters
        /// itself and takes the messages from inside the call.
        /// </summary>
        public void SendMessage(T message)
        {
            Action[] listeners;
            lock (m_lock)
            {
                m_messages.Add(message);
                listeners = m_listeners.ToArray();
            }

            foreach (Action listener in listeners)
                listener();
        }

        /// <summary>
        /// Calls the listener at once when messages are already waiting.
        /// </summary>
        public void RegisterListener(Action listener)
        {
            bool waiting;
            lock (m_lock)
            {
                m_listeners.Add(listener);
                waiting = m_messages.Count > 0;
            }

            if (waiting)
                listener();
        }

        public void UnregisterListener(Action listener)
        {
            lock (m_lock)
            {
                m_listeners.Remove(listener);
            }
        }

        /// <summary>
        /// Removes and returns every pending message in the order sent.
        /// </summary>
        public List<T> GetMessages()
        {
            lock (m_lock)
            {
                List<T> messages = m_messages;
                m_messages = new List<T>();
                return messages;
            }
        }
    }
}
