/*
 * Frames and checks serial packets. ToLonData wraps a payload as 0xD9, length, 0x04, payload, then
 * an XOR checksum. CheckReply accepts an answer that starts with 0x9D and passes the XOR check.
 * Its byte 1 plus 4 must equal size, and bit 7 of byte 2 must be set. GetDataFromLonReply then
 * cuts the payload out from byte 3.
 */
using System;
using System.Reflection;
using log4net;

namespace BaseLonPackets.Transport
{
	public static class LonTransport
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public static byte[] ToLonData(byte[] data)
		{
			// The frame is 4 bytes longer than the payload, and the length byte limits it to 255
			// payload bytes. For payload 01 02 this gives D9 02 04 01 02 and checksum
			// D9^02^04^01^02 = DC.
			var arr = new byte[data.Length + 4];
			arr[0] = 0xd9;
			arr[1] = (byte)data.Length;
			arr[2] = 0x04;
			Array.Copy(data, 0, arr, 3, data.Length);
			arr[arr.Length-1] = GetXOR(arr, arr.Length - 1);
			return arr;
		}
		
		/// <summary>
		/// XOR всех байтов кроме последнего
		/// </summary>
		public static byte GetXOR(byte[] data, int size)
		{
			byte c = 0;
			// XORs the first size bytes; ToLonData passes Length - 1 so the checksum slot is left
			// out.
			for (int i = 0; i < size; i++)
			{
				c = (byte)(c ^ data[i]);
			}
			return c;
		}

		/// <summary>
		/// XOR всех байтов кроме последнего
		/// </summary>
		private static bool CheckXOR(byte[] data, int size)
		{
			byte c = 0;
			// Here size is the whole frame length, and the XOR of all bytes before the last is
			// compared with the last byte.
			for (int i = 0; i < size-1; i++)
			{
				c = (byte)(c ^ data[i]);
			}
			return c == data[size - 1];
		}

		public static bool CheckReply(byte[] data, int size, bool checkEncryption, out int lastError, out bool encryptionMode)
		{
			// lastError stays 4 for every failure except a device error reported in byte 2.
			lastError = 4; // вернуть код ошибки счетчика напряжения.
			encryptionMode = false;
			if (data == null || data.Length < 3 || data[0] != 0x9d || !CheckXOR(data, size))
			{
				if (log.IsDebugEnabled)
					log.Debug("Пустой ответ");
				return false;
			}
			if (data.Length < 3)
			{
			    if (log.IsDebugEnabled)
					log.Debug("Длина ответ < 3");
				return false;
			}
			if(data[0] != 0x9d || !CheckXOR(data, size))
			{
			    if (log.IsDebugEnabled)
					log.Debug("Ответ не 0x9D");
				return false;
			}
			if(!CheckXOR(data, size))
			{
			    if (log.IsDebugEnabled)
					log.Debug("Ответ не прошел проверку XOR");
				return false;
			}
			// The declared length in byte 1 plus the 4 framing bytes must equal size, so byte 1 =
			// 3 requires a 7-byte frame.
			int expected = data[1] + 4;
			if (size != expected)
			{
				if(log.IsDebugEnabled)
					log.Debug($"Неверная длина ответа: ожидалось {size}, а пришло {expected}");
				return false;
			}
            // When bit 7 of byte 2 is clear the device reports failure and its low 7 bits become
            // lastError. When it is set, bit 0 signals encryption mode if checkEncryption is on.
            if((data[2] & 0x80) == 0)
			{
				lastError = (data[2] & 0x7f);
			    if (log.IsDebugEnabled)
				    log.DebugFormat("ANS.7 – неуспешное выполнение запроса, код ошибки: {0}", lastError);
			    return false;
			}
			if(checkEncryption)
			{
				if ((data[2] & 0x01) > 0)
				{
					encryptionMode = true;
				}
			}
			return true;
		}

		public static byte[] GetDataFromLonReply(byte[] lonReply)
		{
			// The payload length is byte 1 and the payload starts at byte 3; a zero length returns
			// null, not an empty array.
			int length = lonReply[1];
			if(length==0)
			{
				return null;
			}
			byte[] data = new byte[length];
			Array.Copy(lonReply, 3, data, 0, length);
			return data;
		}

		public static byte[] GetLonResponseCommand()
		{
			// Fixed frame with an empty payload and type byte 0x05. Its last byte 0xDC is
			// D9^00^05, the same checksum ToLonData would produce.
			return new byte[] { 0xd9, 0x00, 0x05, 0xdc };
		}
	}
}
