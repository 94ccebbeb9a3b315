/*
 * Serialises Android SDK tool use through one process-wide reader-writer lock. Callers take a read
 * or write lock and release it by disposing the returned object, typically in a using block.
 * Readers may overlap, while a writer excludes everyone.
 */
using System;
using System.Threading;

namespace UnityEditor.Android
{
    internal static class AndroidSDKToolsLock
    {
        static ReaderWriterLockSlim s_SdkLock = new ReaderWriterLockSlim();

        internal sealed class DisposableReadLock : IDisposable
        {
            ReaderWriterLockSlim m_lock;

            public DisposableReadLock(ReaderWriterLockSlim rwlock)
            {
                m_lock = rwlock;
                // The lock is taken in the constructor, so a returned object always holds it.
                // ReaderWriterLockSlim requires release on the thread that acquired it.
                m_lock.EnterReadLock();
            }

            public void Dispose()
            {
                if (m_lock != null)
                {
                    // Clearing the field afterwards makes a second Dispose a no-op instead of a
                    // second exit.
                    m_lock.ExitReadLock();
                    m_lock = null;
                }
            }
        }

        public static IDisposable AcquireReadLock()
        {
            return new DisposableReadLock(s_SdkLock);
        }

        internal sealed class DisposableWriteLock : IDisposable
        {
            ReaderWriterLockSlim m_lock;

            public DisposableWriteLock(ReaderWriterLockSlim rwlock)
            {
                m_lock = rwlock;
                m_lock.EnterWriteLock();
            }

            public void Dispose()
            {
                if (m_lock != null)
                {
                    m_lock.ExitWriteLock();
                    m_lock = null;
                }
            }
        }

        public static IDisposable AcquireWriteLock()
        {
            return new DisposableWriteLock(s_SdkLock);
        }
    }
}
