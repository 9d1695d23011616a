using System;
using System.Collections.Generic;
using System.Threading;
using ldv;

namespace Telvanor.WraperOpenLDV
{
    /// <summary>
    /// The message pump and the transactions of the network interface.
    /// </summary>
    public abstract partial class OpenLDVni
    {
        /// <summary>
        /// Guards the response list; pulsed when a message is added to it.
        /// </summary>
        private readonly object m_listLock = new object();

        /// <summary>
        /// Guards m_msgIn.
        /// </summary>
        private readonly object m_readLock = new object();

        /// <summary>
        /// One transaction at a time: guards m_msgOut and the tag in use.
        /// </summary>
        private readonly object m_sendLock = new object();

        /// <summary>
        /// Time for one attempt of a transaction to complete, in milliseconds.
        /// </summary>
        private const int TRANSACTION_TIME = 2000;

        protected unsafe OpenLDVni(OpenLDVapi oLdv)
        {
            m_oLdv = oLdv;
            m_msgIn = (ExpAppBuffer*)UnmanagedMemory.Alloc(257u);
            m_msgOut = (ExpAppBuffer*)UnmanagedMemory.Alloc(257u);
            m_bRequestPriority = (bool*)UnmanagedMemory.Alloc(1u);
            *m_bRequestPriority = false;
            // The driver's uplink reader, when it runs, wakes the pump.
            m_oLdv.RegisterEvent(m_hEvent);
        }

        /// <summary>
        /// The pump: reads the uplink until asked to stop. State 3 pauses it (Pause(false) resumes
        /// it), state 5 ends it.
        /// </summary>
        public override void Run()
        {
            while (KeepRunning())
            {
                getMsg(true, true);
            }
        }

        /// <summary>
        /// Reads one uplink message. A response or a completion event goes on the response list
        /// (dropped instead when bKeep is false), a message from the network goes to NiDispatch,
        /// and an immediate command's echo is consumed. Returns NiOK, NI_800 after a dispatch,
        /// NiNO_MESSAGE when there is nothing to read (after waiting a moment when bWait is set),
        /// or NiFAILED on a driver error.
        /// </summary>
        protected unsafe NICode getMsg(bool bWait, bool bKeep)
        {
            ExpAppBuffer msg;
            lock (m_readLock)
            {
                short result = m_oLdv.Read(m_msgIn, 257);
                if (result == LdvRetVal.LDV_NO_MSG_AVAIL)
                {
                    if (bWait)
                    {
                        m_hEvent.WaitOne((int)niWAIT_TIME);
                    }
                    return NICode.NiNO_MESSAGE;
                }
                if (result != LdvRetVal.LDV_OK)
                {
                    if (bWait)
                    {
                        m_hEvent.WaitOne((int)niPAUSE_TIME);
                    }
                    return NICode.NiFAILED;
                }
                msg = *m_msgIn;
            }

            int command = msg.q & 0xF0;
            int queue = msg.q & 0x0F;
            if (command != (int)NI_QueueCmd.niCOMM && command != (int)NI_QueueCmd.niNETMGMT)
            {
                return NICode.NiOK;
            }

            bool completion = queue >= (int)NI_Queue.niTQ && queue <= (int)NI_Queue.niNTQ_P && (msg.msg_hdr1 & 0x30) != 0;
            if (queue == (int)NI_Queue.niRESPONSE || completion)
            {
                if (bKeep)
                {
                    AddResponse(&msg);
                }
                return NICode.NiOK;
            }

            NiDispatch(&msg);
            return NICode.NI_800;
        }

        /// <summary>
        /// Sends an immediate command (a command byte and a zero length).
        /// </summary>
        public unsafe NICode NiSendImmediate(NI_NoQueueCmd cmd)
        {
            byte* msg = stackalloc byte[2];
            msg[0] = (byte)cmd;
            msg[1] = 0;
            return putMsg(msg, 2);
        }

        /// <summary>
        /// One transaction: sends the message (code and data in outData, outLength bytes) to
        /// outAddr, or to the network interface itself when outAddr is null, and waits for its
        /// completion event, collecting the responses that carry its tag. The first response's
        /// address and data (inLength bytes, code first) are returned. A failed or timed-out
        /// attempt is repeated, up to attempts times. refID REFID_ANY takes the next free tag.
        /// Either authentication flag sends the message authenticated.
        /// </summary>
        public unsafe NICode NiSendMsgWait4Times(ServiceType service, SendAddrDtl* outAddr, MsgData* outData, sbyte outLength, bool priority, bool outAuth, ComplType* completion, int* numResponses, RespAddrDtl* inAddr, MsgData* inData, sbyte* inLength, byte refID, bool authMode, int attempts)
        {
            lock (m_sendLock)
            {
                byte tag = (byte)(refID == REFID_ANY ? GetNextRefId() : refID & 0x0F);
                *completion = ComplType.MSG_NOT_COMPL;
                *numResponses = 0;
                *inLength = 0;

                bool unacknowledged = service == ServiceType.UNACKD;
                int queue = unacknowledged ? (int)NI_Queue.niNTQ : (int)NI_Queue.niTQ;
                int command = outAddr == null ? (int)NI_QueueCmd.niNETMGMT : (int)NI_QueueCmd.niCOMM;
                m_msgOut->q = (byte)(command | (priority ? queue + 1 : queue));
                m_msgOut->length = (byte)(3 + 11 + outLength);
                m_msgOut->msg_hdr0 = (byte)(tag | (outAuth || authMode ? 0x10 : 0) | ((int)service << 5));
                m_msgOut->msg_hdr1 = (byte)(0x08 | (priority ? 0x80 : 0));
                m_msgOut->msg_length = (byte)outLength;
                if (outAddr != null)
                {
                    m_msgOut->addr = *outAddr;
                }
                else
                {
                    m_msgOut->addr = default(SendAddrDtl);
                }
                Buffer.MemoryCopy(outData, &m_msgOut->data, 241, outLength);

                NICode result = NICode.NiTIMEOUT;
                for (int attempt = 0; attempt < attempts; attempt++)
                {
                    TakeResponses(tag, null, null, null, null, null);
                    result = putMsg();
                    if (result != NICode.NiOK)
                    {
                        return result;
                    }

                    *numResponses = 0;
                    *completion = ComplType.MSG_NOT_COMPL;
                    DateTime deadline = DateTime.Now.AddMilliseconds(TRANSACTION_TIME);
                    while (*completion == ComplType.MSG_NOT_COMPL && DateTime.Now < deadline)
                    {
                        if (TakeResponses(tag, completion, numResponses, inAddr, inData, inLength))
                        {
                            continue;
                        }
                        // Without a running pump (or on the pump's own thread) the caller reads
                        // the uplink itself.
                        if (State != 2 || Thread.CurrentThread == myThread)
                        {
                            getMsg(true, true);
                        }
                        else
                        {
                            lock (m_listLock)
                            {
                                Monitor.Wait(m_listLock, 50);
                            }
                        }
                    }

                    if (*completion == ComplType.MSG_SUCCEEDS)
                    {
                        return NICode.NiOK;
                    }
                    result = *completion == ComplType.MSG_FAILS ? NICode.NiFAILED : NICode.NiTIMEOUT;
                }
                return result;
            }
        }

        /// <summary>
        /// Takes the listed messages with this tag off the response list: each response is
        /// counted (the first one copied out), a completion event sets the completion. With null
        /// pointers the messages are just dropped. True when anything was taken.
        /// </summary>
        private unsafe bool TakeResponses(byte tag, ComplType* completion, int* numResponses, RespAddrDtl* inAddr, MsgData* inData, sbyte* inLength)
        {
            bool taken = false;
            lock (m_listLock)
            {
                msgListStruct* previous = null;
                msgListStruct* item = m_pResponseList;
                while (item != null)
                {
                    msgListStruct* next = item->next;
                    if ((item->msg.msg_hdr0 & 0x0F) != tag)
                    {
                        previous = item;
                        item = next;
                        continue;
                    }

                    if ((item->msg.q & 0x0F) == (int)NI_Queue.niRESPONSE)
                    {
                        if (numResponses != null && (*numResponses)++ == 0)
                        {
                            *inAddr = item->msg.resp_addr;
                            *inLength = (sbyte)item->msg.msg_length;
                            Buffer.MemoryCopy(&item->msg.data, inData, 241, item->msg.msg_length);
                        }
                    }
                    else if (completion != null)
                    {
                        *completion = (ComplType)((item->msg.msg_hdr1 >> 4) & 0x03);
                    }

                    if (previous == null)
                    {
                        m_pResponseList = next;
                    }
                    else
                    {
                        previous->next = next;
                    }
                    UnmanagedMemory.free(item);
                    taken = true;
                    item = next;
                }
            }
            return taken;
        }

        private unsafe void AddResponse(ExpAppBuffer* msg)
        {
            var item = (msgListStruct*)UnmanagedMemory.Alloc((uint)sizeof(msgListStruct));
            item->next = null;
            item->msg = *msg;
            lock (m_listLock)
            {
                if (m_pResponseList == null)
                {
                    m_pResponseList = item;
                }
                else
                {
                    msgListStruct* last = m_pResponseList;
                    while (last->next != null)
                    {
                        last = last->next;
                    }
                    last->next = item;
                }
                Monitor.PulseAll(m_listLock);
            }
        }

        /// <summary>
        /// The interface names the driver knows ("LON1" to "LON9").
        /// </summary>
        protected List<string> Enum()
        {
            var names = new List<string>();
            for (int i = 1; i <= 9; i++)
            {
                string name = "LON" + i;
                if (m_oLdv.Exists(name))
                {
                    names.Add(name);
                }
            }
            return names;
        }
    }
}
