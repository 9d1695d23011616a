/*
 * Wraps one ldv32.dll session for the message pump it inherits from IRunnable. The constructor
 * marks the session closed and creates the uplink queue and the list of registered
 * AutoResetEvents. Writes go straight to ldv_write under a lock on this object. RegisterWindow
 * records a window and tag and passes them to the driver only when a session is already open.
 * Dispose closes an open session before the base class stops the worker thread and frees its
 * event.
 */
using Telvanor.Libs;
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace Telvanor.WraperOpenLDV
{
    public partial class OpenLDVapi : IRunnable, IDisposable
    {
        /// <summary>
        /// Объект блокировки
        /// </summary>
        private Mutex mutex;

        /// <summary>
        /// Хэндлер процесса
        /// </summary>
        private short OpenLdvHandle;

        /// <summary>
        /// Объект очереди данных
        /// </summary>
        private class TQueueData
        {
            /// <summary>
            /// Данные
            /// </summary>
            public unsafe void* m_pData;

            /// <summary>
            /// Длина данных
            /// </summary>
            public ushort m_uLength;
        };

        /// <summary>
        /// Each import binds to ldv32.dll by entry-point name and passes raw pointers, so any
        /// buffer given to a call must stay allocated until the call returns; results are short
        /// status codes compared with LDV_OK.
        /// </summary>
        [DllImport("ldv32.dll", EntryPoint = "ldv_get_version")]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern unsafe sbyte* ldv_get_version();

        [DllImport("ldv32.dll", EntryPoint = "ldv_open")]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern unsafe short ldv_open(sbyte* id, short* handle);

        [DllImport("ldv32.dll", EntryPoint = "ldvx_open")]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern unsafe short ldvx_open(sbyte* id, short* handle, void* hWnd, int tag);

        [DllImport("ldv32.dll", EntryPoint = "ldv_close")]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern short ldv_close(short handle);

        [DllImport("ldv32.dll", EntryPoint = "ldv_read")]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern unsafe short ldv_read(short handle, void* msg_p, short len);

        [DllImport("ldv32.dll", EntryPoint = "ldv_write")]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern unsafe short ldv_write(short handle, void* msg_p, short len);

        [DllImport("ldv32.dll", EntryPoint = "ldv_register_event")]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern unsafe short ldv_register_event(short handle, void* @event);

        [DllImport("ldv32.dll", EntryPoint = "ldvx_register_window")]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern unsafe short ldvx_register_window(short handle, void* hWnd, int tag);

        [DllImport("ldv32.dll", EntryPoint = "ldv_get_debug_info")]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern unsafe short ldv_get_debug_info(short handle, void* data_p, int data_len);


        [return: MarshalAs(UnmanagedType.U1)]
        private bool LoadDLL()
        {
            return true;
        }

        private static uint uBuffersize = 257; // размер буфера

        public unsafe OpenLDVapi()
        {
            bool created;
            // -1 marks no open session; IsOpen and ReleaseSession test for a value of zero or more.
            this.OpenLdvHandle = -1;
            this.m_bEncryptionOk = false;
            this.m_hWnd = null;

            created = false;
            // If creating the collections throws, the finally block disposes the base part, which
            // releases the event made by the IRunnable constructor, before the exception leaves.
            try
            {
                this.m_qUplink = new Queue();
                this.m_oEvents = new ArrayList();
                created = true;
            }
            finally
            {
                if (!created)
                {
                    base.Dispose(true);
                }
            }
        }

        private void ReleaseSession()
        {
            // Close runs only for an open session. Queue and ArrayList do not implement
            // IDisposable, so the two casts below yield null and call nothing.
            if (this.OpenLdvHandle >= 0)
            {
                this.Close();
            }
            (m_qUplink as IDisposable)?.Dispose();
            (m_oEvents as IDisposable)?.Dispose();
            --m_InstanceCount;
        }

        /// <summary>
        /// Проверка, открыт ли сеанс
        /// </summary>
        /// <returns>есть сеанс</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsOpen() => this.OpenLdvHandle >= 0;

        /// <summary>
        /// Запускает запись в Lon-сети
        /// </summary>
        /// <param name="pMsg">Буфер c данными для записи</param>
        /// <param name="uLen">Длина записи</param>
        /// <returns>0 - ОК</returns>
        public virtual unsafe short Write(void* pMsg, short uLen)
        {
            // Locking this object serializes writes, so two threads never call ldv_write on the
            // handle at the same time.
            Monitor.Enter(this);
            short result = ldv_write(this.OpenLdvHandle, pMsg, uLen);
            Monitor.Exit(this);

            return result;
        }

        /// <summary>
        /// Регистрация(учет) событий в сеансе
        /// </summary>
        /// <param name="Event">Событие</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool RegisterEvent(AutoResetEvent Event)
        {
            bool result = false;

            // A null event is refused with false. The same event may be added more than once,
            // since ArrayList.Add does not check for duplicates.
            if (Event != null)
            {
                this.m_oEvents.Add(Event);
                result = true;
            }


            return result;
        }

        /// <summary>
        /// Отключает регистрацию событий в сеансе
        /// </summary>
        /// <param name="Event">Событие</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool UnregisterEvent(AutoResetEvent Event)
        {
            var result = false;

            if (Event != null)
            {
                result = true;
                // ArrayList.Remove drops only the first match and ignores an absent event. True
                // therefore means only that the argument was not null, and an event added twice
                // needs two calls.
                this.m_oEvents.Remove(Event);
            }

            return result;
        }

        /// <summary>
        /// поддерживается ли шифрование
        /// </summary>
        /// <returns>есть - true/нет - false</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEncryptionSupported() => this.m_bEncryptionOk;

        /// <summary>
        /// Регистрирует (регистрирует)
        /// </summary>
        /// <param name="hWnd">Descriptor window</param>
        /// <param name="lTag">Тег</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool RegisterWindow(void* hWnd, int lTag)
        {
            short openLdvHandle;
            var result = true;

            // The window and tag are kept even when no session is open; in that case the method
            // returns true without calling the driver.
            this.m_hWnd = hWnd;
            this.m_lParam = lTag;
            openLdvHandle = this.OpenLdvHandle;

            if (openLdvHandle >= 0)
            {
                // With a session open, the result is true only if the driver returns LDV_OK.
                result = ldv.LdvRetVal.LDV_OK == ldvx_register_window(openLdvHandle, hWnd, lTag);
            }

            return result;
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // The session is released first; the finally block then lets the base class
                    // stop the worker and free its event even if closing throws.
                    this.ReleaseSession();
                }
                finally
                {
                    base.Dispose(true);
                }
                return;
            }
            // With disposing false nothing is released, since IRunnable's Dispose acts only on
            // true.
            base.Dispose(false);
        }

        private unsafe void* m_hWnd;
        private int m_lParam;

        private Queue m_qUplink;
        private ArrayList m_oEvents;
        public static int m_i;

        private static int m_InstanceCount;

        private bool m_bEncryptionOk;
    }
}
