using Telvanor.Libs;
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace Telvanor.WraperOpenLDV
{
    public abstract partial class OpenLDVni : IRunnable, IDisposable
    {
        /// <summary>
        /// Address modes: local node, implicit and explicit addressing.
        /// </summary>
        protected enum AddrMode
        {
            eLocal,
            eImplicit,
            eExplicit
        };

        /// <summary>
        /// Dispatch processing function. This class object has a pure virtual definition for this function, since the details of its implementation depend on the application developer.
        /// Функция обработки отправки На этот класс объект имеет чистое виртуальное определение для этой функции, поскольку детали ее реализации зависят от разработчика приложения.
        /// </summary>
        /// <param name="pMsgIn">Входящее сообщение</param>
        [return: MarshalAs(UnmanagedType.U1)] public abstract unsafe bool NiDispatch(ldv.ExpAppBuffer* pMsgIn);

        public static uint REFID_ANY;
        protected static uint niWAIT_TIME;
        protected static uint niPAUSE_TIME;
        private SByte m_LastRefId;
        private uint m_MessagePumpPause;
        private bool m_Paused;

        /// <summary>
        /// Последнее случайное число (для аутентификации)
        /// </summary>
        private int lastRandom;

        /// <summary>
        /// Последнее полученное случайное число (для аутентификации)
        /// </summary>
        private int lastReciveRandom;

        /// <summary>
        /// Класс реализующий низкоуровневый обмен.
        /// </summary>
        protected OpenLDVapi m_oLdv;

        /// <summary>
        /// Сообщения поступающие от узлов
        /// </summary>
        protected unsafe ldv.ExpAppBuffer* m_msgIn;

        /// <summary>
        /// Сообщения отправляемые в сеть
        /// </summary>
        protected unsafe ldv.ExpAppBuffer* m_msgOut;

        /// <summary>
        /// Канал отправки сообщений
        /// </summary>
        protected unsafe msgListStruct* m_pPendingList;

        /// <summary>
        /// Канал ответов и запросов
        /// </summary>
        protected unsafe msgListStruct* m_pResponseList;

        /// <summary>
        /// Количество транзакций приёма
        /// </summary>
        protected static uint NUM_RCV_TRANSACTIONS;

        /// <summary>
        /// приоритет запроса
        /// </summary>
        protected unsafe bool* m_bRequestPriority;

        /// <summary>
        /// Генератор случайных чисел
        /// </summary>
        protected Random rnd;

        /// <summary>
        /// Массив с ключом
        /// </summary>
        protected byte[] keyS2;

        /// <summary>
        /// Перечень команд для работы с объектом LDV32
        /// </summary>
        public enum ENMCommands
        {
            NM_query_id = 0x61,
            NM_respond_to_query_id = 0x62,
            NM_update_domain = 0x63,
            NM_leave_domain = 0x64,
            NM_update_address = 0x66,
            NM_query_nv_cnfg = 0x68,
            NM_query_domain = 0x6A,
            NM_update_nv_cnfg = 0x6B,
            NM_set_node_mode = 0x6C,
            NM_write_memory = 0x6E,
            NM_checksum_recalc_request = 0x6F,
            NM_wink = 0x70,
            NM_query_si = 0x72,
            NM_nv_fetch = 0x73,
            NM_service_pin = 0x7F,
        };

        /// <summary>
        /// Взаимный побитовый XOR над 4 байтами
        /// </summary>
        /// <param name="pD">Буфер</param>
        private unsafe void XORBlockData(byte* pD)
        {
            *(pD + 4) = (byte)(*(pD) ^ *(pD + 4));
            *(pD + 5) = (byte)(*(pD + 1) ^ *(pD + 5));
            *(pD + 6) = (byte)(*(pD + 2) ^ *(pD + 6));
            *(pD + 7) = (byte)(*(pD + 3) ^ *(pD + 7));
        }

        /// <summary>
        /// Кольцевой сдвиг влево на rnd бит
        /// </summary>
        /// <param name="val">Входная последовательность бит</param>
        /// <param name="rnd">Число бит</param>
        /// <returns>Выходная последовательность бит</returns>
        private int RotateLeft(int val, int rnd)
        {
            // Bit 15 is fed back as bit 0, but higher bits are not masked, so val grows past 16
            // bits; callers must mask the result.
            for (int i = 0; i < rnd; ++i)
            {
                byte bit = 0;
                if ((val & 0x8000) != 0)
                {
                    bit = 1;
                }
                val = (val << 1) | bit;
            }

            return val;

        }

        /// <summary>
        /// Освобождение ресурсов используемых объектом
        /// </summary>
        private unsafe void ReleaseBuffers()
        {
            // Lists are freed and the thread stopped before the buffers are deleted, so the worker
            // cannot touch freed memory.
            this.initPendingList();
            this.initResponseList();
            base.Stop();
            m_MessagePumpPause = 0;

            if (this.m_msgIn != null)
            {
                // Freed with size 257, so m_msgIn and m_msgOut must have been allocated with that
                // size.
                UnmanagedMemory.delete(m_msgIn, 257u);
            }
            if (this.m_msgOut != null)
            {
                UnmanagedMemory.delete(m_msgOut, 257u);
            }
            if (this.m_bRequestPriority != null)
            {
                UnmanagedMemory.delete(m_bRequestPriority, 1u);
            }
        }

        public unsafe NICode NiSendMsgWait4Times(ldv.ServiceType service, ldv.SendAddrDtl* outAddr, ldv.MsgData* outData, sbyte outLength, [MarshalAs(UnmanagedType.U1)] bool priority, [MarshalAs(UnmanagedType.U1)] bool outAuth, ldv.ComplType* completion, int* numResponses, ldv.RespAddrDtl* inAddr, ldv.MsgData* inData, sbyte* inLength, byte refID, [MarshalAs(UnmanagedType.U1)] bool authMode)
        {
            // Same call with four attempts.
            return this.NiSendMsgWait4Times(service, outAddr, outData, outLength, priority, outAuth, completion, numResponses, inAddr, inData, inLength, refID, authMode, 4);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsSuccessResponse(sbyte requestCode, sbyte responseCode)
        {
            // Codes below 0x30 must be echoed exactly. Higher codes succeed when they differ only
            // in bits 0x60 and have 0x20 there; for example, request 0x6E matches response 0x2E.
            if (requestCode < 0x30)
            {
                return requestCode == responseCode;
            }
            return ((requestCode ^ responseCode) & ~0x60) == 0 && (responseCode & 0x60) == 0x20;
        }

        /// <summary>
        /// Достигнуто ли соединение с Lon-сетью
        /// </summary>
        /// <returns>Статус соединения</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool NiIsOpen() => this.m_oLdv.IsOpen() == true;

        /// <summary>
        /// Приостанавливает внутренние запросы PumpMessage
        /// </summary>
        /// <returns>успех</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool NiPauseMessagePump()
        {
            // A counter, so nested pause calls need the same number of continue calls before the
            // pump runs again.
            this.m_MessagePumpPause += 1;

            if (State == 2)
            {
                base.Pause(true);
            }

            // Always returns false, whatever happens.
            return false;
        }

        /// <summary>
        /// Возобновляет работу запуска запроса PumpMessage
        /// </summary>
        /// <returns>успех</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool NiContinueMessagePump()
        {
            this.m_MessagePumpPause -= 1;

            // The pump resumes only when the last nested pause is released.
            if (this.State == 4 && this.m_MessagePumpPause == 0)
            {
                base.Pause(false);
            }

            return false;
        }

        public virtual int NiInit(string pDeviceName)
        {
            NICode readResult;
            NICode result = NICode.NiOK;

            // Последовательный порт уже открыт.
            if (this.m_oLdv.IsOpen() == true)
            {
                // The pump is stopped first, so it never reads from the closed session.
                base.Stop();
                this.m_oLdv.Close();
                this.m_MessagePumpPause = 0;
            }

            // Не смог успешно открыть порт !!
            if (this.m_oLdv.Open(pDeviceName) != ldv.LdvRetVal.LDV_OK)
            {
                result = NICode.NiFAILED_OPEN;
            }
            else
            {
                // Pending work is cancelled before the reset so that no old message is sent after
                // it.
                this.NiSendImmediate(ldv.NI_NoQueueCmd.niFLUSH_CANCEL);

                // Сбросить сеансовые данные NI адаптера
                /*
				* NI firmware provides a mechanism for restting its session configuration
				* data possibly left over from a previous configuration.
				*/

                // выставляем действия
                this.NiSendImmediate(ldv.NI_NoQueueCmd.niRESET);

                // Небольшая задержка
                do
                {
                    // All queued input is drained until getMsg reports something other than OK or
                    // NI_800.
                    readResult = this.getMsg(false, false);
                }
                while (readResult == NICode.NiOK || readResult == NICode.NI_800);

                // The worker thread starts only after the session is open and drained.
                base.Start();
            }

            return (int)result;
        }

        /// <summary>
        /// Закрывает (разрывает соединение) с Lon-сетью
        /// </summary>
        public virtual void NiClose()
        {
            // Lists are cleared and the thread stopped before the session closes, so the pump
            // never reads from a closed handle.
            this.initPendingList();
            this.initResponseList();
            base.Stop();
            this.m_MessagePumpPause = 0;
            this.m_oLdv.Close();
        }

        /// <summary>
        /// Возвращает следующий идентификатор запроса
        /// </summary>
        /// <returns>номер</returns>
        protected SByte GetNextRefId()
        {
            SByte result = this.m_LastRefId;
            // Ids cycle 0 to 14; 15 is left free as REFID_ANY.
            this.m_LastRefId = (SByte)(((UInt32)(SByte)(this.m_LastRefId + 1)) % 15);
            return result;
        }

        /// <summary>
        /// Очистка канала для ответов 
        /// </summary>
        protected unsafe void initResponseList()
        {
            if (this.m_pResponseList != null)
            {
                msgListStruct* next;

                do
                {
                    // The first field of each node is the next pointer; a null head leaves the
                    // list untouched.
                    next = *(msgListStruct**)this.m_pResponseList;
                    UnmanagedMemory.free(this.m_pResponseList);
                    this.m_pResponseList = next;
                }
                while (next != null);
            }
        }

        /// <summary>
        /// Очистка очереди каналов
        /// </summary>
        protected unsafe void initPendingList()
        {
            if (this.m_pPendingList != null)
            {
                msgListStruct* next;
                do
                {
                    // Walks the pending list the same way as initResponseList, freeing each node.
                    next = *(msgListStruct**)this.m_pPendingList;
                    UnmanagedMemory.free(this.m_pPendingList);
                    this.m_pPendingList = next;
                }
                while (next != null);
            }
        }

        /// <summary>
        /// Q: "PUT_MSG" Descr: Отправляет ответ ("NiSendMsgThread")
        /// </summary>
        /// <param name="pMsg">Буфер сообщения</param>
        /// <param name="Len">Длина</param>
        /// <returns>Ошибка или ОК</returns>
        protected unsafe NICode putMsg(void* pMsg, short Len)
        {
            var methodResult = NICode.NiOK;
            // 5 seconds!  основной тайматут
            DateTime startTime = DateTime.Now;
            DateTime timeOut = startTime.AddSeconds(5);

            short opCode = this.m_oLdv.Write(pMsg, Len);
            if (opCode != ldv.LdvRetVal.LDV_OK)
            {
                do
                {
                    // Return codes 6, 7 and 8 are retried; any other non-zero code fails at once.
                    if (opCode != 6 &&
                          opCode != 7 &&
                          opCode != 8)
                    {
                        methodResult = NICode.NiFAILED;
                        return methodResult;
                    }

                    var currentTime = DateTime.Now;
                    // Retries every 10 ms until 5 s have passed since the first write.
                    if (DateTime.Compare(timeOut, currentTime) <= 0)
                    {
                        methodResult = NICode.NiFAILED_LDV_WRITE;
                        return methodResult;
                    }

                    // Подождем перед тем, как делать еще одну попытку
                    Thread.Sleep(10);
                    // попробуем снова
                    opCode = this.m_oLdv.Write(pMsg, Len);
                }
                while (opCode != ldv.LdvRetVal.LDV_OK);
            }
            return methodResult;
        }

        protected unsafe NICode putMsg()
        {
            var msg = m_msgOut;

            // The 2 added to length covers the header in front of the payload.
            return this.putMsg(msg, (short)(msg->length + 2));
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.ReleaseBuffers();
                }
                finally
                {
                    base.Dispose(true);
                }
                return;
            }
            base.Dispose(false);
        }

        static OpenLDVni()
        {
            OpenLDVni.NUM_RCV_TRANSACTIONS = 16;
            OpenLDVni.niPAUSE_TIME = 10;
            OpenLDVni.niWAIT_TIME = 5;
            // 15 is outside the 0 to 14 range from GetNextRefId, so it cannot match a real id.
            OpenLDVni.REFID_ANY = 15;
        }
    }
}
