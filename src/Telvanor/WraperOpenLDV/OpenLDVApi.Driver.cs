using System;
using System.Text;
using System.Threading;
using ldv;

namespace Telvanor.WraperOpenLDV
{
    /// <summary>
    /// The driver session: open, close, read, and the optional uplink reader thread.
    /// </summary>
    public partial class OpenLDVapi
    {
        /// <summary>
        /// Opens the interface with this name (e.g. "LON1"); 0 means success, anything else is the
        /// driver's error code. A window given to RegisterWindow before gets the session's
        /// notices.
        /// </summary>
        public unsafe short Open(string deviceName)
        {
            short handle = -1;
            short result;
            byte[] id = Encoding.Default.GetBytes(deviceName + "\0");

            fixed (byte* pId = id)
            {
                result = m_hWnd != null
                    ? ldvx_open((sbyte*)pId, &handle, m_hWnd, m_lParam)
                    : ldv_open((sbyte*)pId, &handle);
            }

            if (result == LdvRetVal.LDV_OK)
            {
                OpenLdvHandle = handle;
            }
            return result;
        }

        /// <summary>
        /// Stops the uplink reader and closes the session; messages not read yet are dropped.
        /// </summary>
        public short Close()
        {
            base.Stop();
            short result = 0;
            if (OpenLdvHandle >= 0)
            {
                result = ldv_close(OpenLdvHandle);
                OpenLdvHandle = -1;
            }

            lock (m_qUplink)
            {
                while (m_qUplink.Count > 0)
                {
                    FreeQueueData((TQueueData)m_qUplink.Dequeue());
                }
            }
            return result;
        }

        /// <summary>
        /// Reads one uplink message into pMsg (len bytes at most); 0 with a message,
        /// LDV_NO_MSG_AVAIL when there is none. While the reader thread runs, messages come from
        /// its queue.
        /// </summary>
        public unsafe short Read(void* pMsg, short len)
        {
            lock (m_qUplink)
            {
                if (m_qUplink.Count > 0)
                {
                    var item = (TQueueData)m_qUplink.Dequeue();
                    Buffer.MemoryCopy(item.m_pData, pMsg, len, Math.Min(len, (int)item.m_uLength));
                    FreeQueueData(item);
                    return LdvRetVal.LDV_OK;
                }
            }

            if (State == 2)
            {
                return LdvRetVal.LDV_NO_MSG_AVAIL;
            }
            return ldv_read(OpenLdvHandle, pMsg, len);
        }

        /// <summary>
        /// Tells whether the driver knows an interface of this name: it opens (and closes again)
        /// or is open already.
        /// </summary>
        public unsafe bool Exists(string deviceName)
        {
            short handle = -1;
            short result;
            byte[] id = Encoding.Default.GetBytes(deviceName + "\0");

            fixed (byte* pId = id)
            {
                result = ldv_open((sbyte*)pId, &handle);
            }

            if (result == LdvRetVal.LDV_OK)
            {
                ldv_close(handle);
                return true;
            }
            return result == LdvRetVal.LDV_ALREADY_OPEN;
        }

        /// <summary>
        /// Uplink reader: moves each message the driver has into the queue that Read serves and
        /// signals the registered events. State 3 pauses it (Pause(false) resumes it), state 5 ends it.
        /// </summary>
        public override unsafe void Run()
        {
            byte* buffer = stackalloc byte[(int)uBuffersize];
            while (KeepRunning())
            {
                if (ldv_read(OpenLdvHandle, buffer, (short)uBuffersize) != LdvRetVal.LDV_OK)
                {
                    m_hEvent.WaitOne(10);
                    continue;
                }

                var item = new TQueueData();
                item.m_uLength = (ushort)(buffer[1] + 2);
                item.m_pData = UnmanagedMemory.Alloc(item.m_uLength);
                Buffer.MemoryCopy(buffer, item.m_pData, item.m_uLength, item.m_uLength);
                lock (m_qUplink)
                {
                    m_qUplink.Enqueue(item);
                }
                foreach (AutoResetEvent uplinkEvent in m_oEvents)
                {
                    uplinkEvent.Set();
                }
            }
        }

        private static unsafe void FreeQueueData(TQueueData item)
        {
            UnmanagedMemory.free(item.m_pData);
        }
    }
}
