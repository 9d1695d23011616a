/*
 * Runs a subclass's Run method on a worker thread and steers it through the integer State, which
 * both threads share: 0 stopped, 2 running, 3 pause requested, 4 paused, 5 stop requested. Callers
 * use Start, Pause and Stop. Pause and Stop write a request state and then poll for the worker's
 * answer, setting m_hEvent on each poll. Run is expected to loop on KeepRunning, which answers a
 * request by suspending the thread or ending the loop. Dispose resumes and stops the worker before
 * it frees the event.
 */
using Telvanor.Libs;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Telvanor.Libs
{
    public abstract class IRunnable : IDisposable
    {
        protected Thread myThread;
        protected AutoResetEvent m_hEvent;

        /// <summary>
        /// Read and written by both the calling thread and the worker thread; volatile so that each
        /// poll in Stop and Pause sees the worker's latest write.
        /// </summary>
        protected volatile int State;

        public abstract void Run();

        /// <summary>
        /// Конструктор
        /// </summary>
        public IRunnable()
        {
            this.State = 0;
            this.m_hEvent = new AutoResetEvent(false);
            // Created unstarted; Start passes this object to ThreadProc, which calls Run on the
            // new thread.
            this.myThread = new Thread(ThreadProc);
        }

        /// <summary>
        /// Остановка потока, освобождение памяти
        /// </summary>
        private void ReleaseThread()
        {
            //При обработке сообщение check
            if (State == 4)
            {
                // A suspended worker cannot reach KeepRunning, so it is resumed and set back to
                // state 2 before Stop asks it to end.
                Pause(false);
            }

            if (State == 2)
            {
                Stop();
            }

            // Disposed only after Stop, because Stop's wait loop still sets this event.
            m_hEvent?.Dispose();
        }

        /// <summary>
        /// Начало потока
        /// </summary>
        public void Start()
        {
            // Start does nothing unless the object is stopped, so a second Start while running or
            // paused is ignored.
            if (State == 0)
            {
                State = 2;
                // A thread runs once, so a start after a stop needs a new one.
                if (myThread.ThreadState != ThreadState.Unstarted)
                    myThread = new Thread(ThreadProc);
                myThread.Start(this);
            }
        }

        /// <summary>
        /// Остановка потока
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Stop()
        {
            // Poll budget: the counter reaches zero on the 100th pass, before the event is set, so
            // there are at most 99 waits of 50 ms, about 5 seconds.
            uint dwTimeOut = 100;
            var result = false;

            if (State == 0)
            {
                result = true;
            }

            if (State == 4)
            {
                // При обработке сообщение check
                Pause(false);
            }

            // Only a running worker is asked to stop; states 3 and 5 skip this block and return
            // false.
            if (State == 2)
            {
                State = 5;
                while (State != 0)
                {
                    --dwTimeOut;

                    if (dwTimeOut == 0)
                    {
                        break;
                    }

                    // Wakes a Run loop that may be blocked on the event, so it can reach
                    // KeepRunning and see state 5.
                    m_hEvent?.Set();

                    Thread.Sleep(50);
                }
                // True only if the worker itself set state 0. On timeout State is still forced to
                // 0, so the object counts as stopped even if Run has not returned.
                result = State == 0;
                State = 0;
            }

            return result;
        }

        /// <summary>
        /// Пауза
        /// </summary>
        /// <param name="bPause">Пауза (true/false)</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Pause([MarshalAs(UnmanagedType.U1)] bool bPause)
        {
            // Any pause or resume request made while stopped fails.
            var result = State != 0;

            if (result)
            {
                // Включение ожидания (true)
                if (bPause)
                {
                    // Allows at most 9 waits of 75 ms, about 0.7 seconds, for KeepRunning to move
                    // the state from 3 to 4.
                    uint dwTimeOut = 10;
                    if (State == 2 || State == 3)
                    {
                        State = 3;
                        while (State == 3)
                        {
                            --dwTimeOut;
                            if (dwTimeOut == 0)
                            {
                                break;
                            }
                            m_hEvent.Set();
                            Thread.Sleep(75);
                        }
                        // True only once the worker has suspended itself. A pause request made
                        // while already in state 4 skips the wait and keeps result true.
                        result = State == 4;
                    }
                }
                else
                {
                    // Отключение ожидания (false)
                    if (State == 4)
                    {
                        // The worker resumes inside KeepRunning, right after its Suspend call,
                        // with the state already back at 2.
                        State = 2;
                        this.myThread.Resume();
                    }
                    // Resuming a worker that is not paused still reports success.
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Запущен поток
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsRunning() => State == 2;

        /// <summary>
        /// Поток остановлен
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsStopped() => State == 0;

        /// <summary>
        /// Идет приостановка потока
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsPausing() => State == 3;

        /// <summary>
        /// Поток приостановлен
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsPaused() => State == 4;

        /// <summary>
        /// Honours the requests for Run's loop: state 3 suspends the thread until Pause(false),
        /// state 5 ends it; false when Run should return.
        /// </summary>
        protected bool KeepRunning()
        {
            if (State == 3)
            {
                State = 4;
#pragma warning disable 618
                // Blocks this worker until Pause(false) calls Resume on it; the state is set to 4
                // first so the waiting Pause sees it.
                Thread.CurrentThread.Suspend();
#pragma warning restore 618
            }
            if (State == 5)
            {
                // Acknowledges the stop, so Stop's poll loop ends and Stop reports true.
                State = 0;
                return false;
            }
            return true;
        }

        private static void ThreadProc(object data)
        {
            ((IRunnable)data).Run();
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseThread();
            }
        }

        public void Dispose()
        {
            // Dispose(true) runs ReleaseThread; derived overrides release their own resources
            // first and then call this base version.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
