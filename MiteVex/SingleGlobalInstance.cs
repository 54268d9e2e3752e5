/*
 * Holds a machine-wide named mutex so that only one process at a time gets past the constructor.
 * The constructor waits for the mutex, and Dispose releases it. A constructor that cannot get the
 * mutex in time throws instead of returning.
 */
using System;
using System.Threading;
using System.Security.Principal;
using System.Security.AccessControl;
using MiteVex;
using System.Runtime.CompilerServices;

namespace MiteVex
{
    class SingleGlobalInstance : IDisposable
    {

        public bool HasHandle = false;

        Mutex mutex;

        void InitMutex()

        {

            string appGuid = "BrainBrowser";
            // On Windows the Global\ prefix shares the name across sessions. The formatted name is
            // Global\{BrainBrowser}.
            string mutexId = string.Format("Global\\{{{0}}}", appGuid);

            mutex = new Mutex(false, mutexId);

            // Grants every user full rights, so a copy started under another account can still
            // open and wait on the same mutex. Where mutexes have no access control (Mono), the
            // mutex is used as it is.
            try
            {
            MutexAccessRule allowEveryoneRule =
    new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
    MutexRights.FullControl, AccessControlType.Allow);

            MutexSecurity securitySettings = new MutexSecurity();
            securitySettings.AddAccessRule(allowEveryoneRule);
            mutex.SetAccessControl(securitySettings);
            }
            catch (PlatformNotSupportedException) { }

        }

        /// <summary>
        /// A TimeOut of zero or less waits without limit; otherwise it is in milliseconds.
        /// AbandonedMutexException means the previous holder exited without releasing, yet the wait
        /// still takes ownership, so HasHandle is set true.
        /// </summary>
        public SingleGlobalInstance(int TimeOut)
        {
            InitMutex();
            try
            {
                if (TimeOut <= 0)
                    HasHandle = mutex.WaitOne(Timeout.Infinite, false);
                else
                {
                    HasHandle = mutex.WaitOne(TimeOut, false);
                }
                if (!HasHandle)
                {

                    throw new TimeoutException("Timeout waiting for exclusive access on SingleInstance");

                }
            }
            catch (AbandonedMutexException)
            {
                HasHandle = true;
            }
            
        }
        /// <summary>
        /// Mutex.ReleaseMutex must be called on the thread that acquired it.
        /// </summary>
        public void Dispose()
        {
            if (HasHandle)

                if (mutex != null)

                    mutex.ReleaseMutex();

        }

    }

}
