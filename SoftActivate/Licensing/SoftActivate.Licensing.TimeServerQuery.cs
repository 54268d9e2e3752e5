/*
 * ThreadPoolCallback has the WaitCallback shape, so ThreadPool.QueueUserWorkItem can run it;
 * DoneEvent can signal completion.
 */
using System;
using System.Threading;

namespace SoftActivate.Licensing
{
    internal interface ITimeServerQuery
    {
        string TimeServer { get; }
        int Timeout { get; }

        ManualResetEvent DoneEvent { get; }
        DateTime DateTimeResult { get; }

        void ThreadPoolCallback(Object threadContext);
    }
}
