using System;
using System.Threading;

namespace Web.Util
{
    /// <summary>
    /// Holds the object's monitor from construction until disposed.
    /// </summary>
    public sealed class LockWrapper : IDisposable
    {
        private readonly object m_lockObject;

        public LockWrapper(object lockObject)
        {
            m_lockObject = lockObject;
            Monitor.Enter(m_lockObject);
        }

        public void Dispose()
        {
            Monitor.Exit(m_lockObject);
        }
    }
}
