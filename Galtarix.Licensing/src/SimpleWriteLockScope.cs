/*
 * Holds a ReaderWriterLockSlim write lock for the lifetime of a using block: the constructor
 * enters it, and Dispose exits it only while the current thread still holds it.
 */
using System;
using System.Threading;

namespace Galtarix.Licensing
{
    class SimpleWriteLockScope : IDisposable
    {
        private readonly ReaderWriterLockSlim m_oWriteLock;
        internal SimpleWriteLockScope(ReaderWriterLockSlim writeLock)
        {
            m_oWriteLock = writeLock;
            m_oWriteLock.EnterWriteLock();
        }

        public void Dispose()
        {
            if (m_oWriteLock != null && m_oWriteLock.IsWriteLockHeld)
            {
                m_oWriteLock.ExitWriteLock();
            }
        }
    }
}
