using System;
using System.Reflection;
using System.Threading;
using log4net;

namespace Core.SApi.Threading
{
    /// <summary>
    /// Base of the program's workers: one background thread runs BaseThreadMethod until
    /// TerminateThread asks it to stop. The worker calls StillAlive on every pass; TerminateThread
    /// waits for it as long as it does.
    /// </summary>
    public abstract class MainCustomThread : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly object syncObj = new object();
        private Thread thread;
        private volatile bool terminate;
        private long lastAliveTicks;

        /// <summary>
        /// The worker loop's period in ms.
        /// </summary>
        public virtual int MainSleepInterval
        {
            get { return 1000; }
        }

        /// <summary>
        /// How long, in ms, TerminateThread waits for a worker that gives no sign of life.
        /// </summary>
        protected virtual int WaitInterval
        {
            get { return 1000; }
        }

        /// <summary>
        /// True once a stop has been requested.
        /// </summary>
        protected bool Terminate
        {
            get { return terminate; }
        }

        /// <summary>
        /// Starts the worker, which runs BaseThreadMethod with these parameters.
        /// </summary>
        protected void RunThread(params object[] parameters)
        {
            lock (syncObj)
            {
                terminate = false;
                StillAlive();
                thread = new Thread(() => BaseThreadMethod(syncObj, parameters)) { IsBackground = true, Name = GetType().Name };
                thread.Start();
            }
        }

        protected abstract void BaseThreadMethod(object syncObj, object[] parameters);

        protected void StillAlive()
        {
            Interlocked.Exchange(ref lastAliveTicks, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Sleeps up to milliseconds; returns true when a stop request ended the sleep.
        /// </summary>
        protected bool WorriedSleep(int milliseconds)
        {
            lock (syncObj)
            {
                if (!terminate)
                {
                    Monitor.Wait(syncObj, milliseconds);
                }
                return terminate;
            }
        }

        /// <summary>
        /// Requests the stop, wakes the worker and waits for it to end.
        /// </summary>
        public void TerminateThread()
        {
            Thread worker;
            lock (syncObj)
            {
                terminate = true;
                Monitor.PulseAll(syncObj);
                worker = thread;
            }
            if (worker == null || worker == Thread.CurrentThread)
            {
                return;
            }
            while (!worker.Join(WaitInterval))
            {
                if (DateTime.UtcNow.Ticks - Interlocked.Read(ref lastAliveTicks) > TimeSpan.FromMilliseconds(WaitInterval).Ticks)
                {
                    Log.WarnFormat("{0} gives no sign of life and is left running", worker.Name);
                    return;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                TerminateThread();
            }
        }
    }
}
