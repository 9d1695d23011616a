using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using log4net;
using BaseLonPackets.Transport;

namespace BaseAdapterTransport.Core.Transport.Impl
{
	/// <summary>
	/// Канал с проверкой пароля поверх внутреннего канала (WebPort, CloudProxy).
	/// </summary>
	/// <remarks>
	/// Open opens the inner channel and runs the handshake; frames are <c>0x80|n, n bytes, XOR</c>:
	/// step 1 sends the client random (<c>86 06 sub r0..r3 xor</c>, sub 0 for the plain channel,
	/// 1 for the USB adapter's packets) and takes the server random back in the same form; step 2
	/// sends MD5(client random, password MD5, server random) (<c>91 07 h0..h15 xor</c>) and takes
	/// <c>82 07 status xor</c> back, status 1 when the password is right. After that Write and Read
	/// pass through to the inner channel.
	/// </remarks>
	public class CryptoWebPort : ITransportChannel
	{
		private static readonly ILog log = LogManager.GetLogger(
			MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Время ожидания ответа на шаг рукопожатия, мс.
		/// </summary>
		public const int HandshakeTimeout = 10000;

		private static readonly Random random = new Random();

		private readonly ITransportChannel transport;
		private readonly byte[] passwordMd5;
		private readonly bool disposeTransport;
		private volatile bool authorized;
		private bool disposed;

		/// <summary>
		/// Случайное число клиента текущего рукопожатия.
		/// </summary>
		protected byte[] clientRnd = new byte[4];

		/// <param name="transport">Внутренний канал.</param>
		/// <param name="passwordMd5">MD5 пароля подключения (16 байт).</param>
		/// <param name="disposeTransport">Dispose releases the inner channel too.</param>
		public CryptoWebPort(ITransportChannel transport, byte[] passwordMd5, bool disposeTransport)
		{
			if (transport == null) throw new ArgumentNullException(nameof(transport));
			if (passwordMd5 == null || passwordMd5.Length != 16)
				throw new ArgumentException("The password MD5 must have 16 bytes", nameof(passwordMd5));

			this.transport = transport;
			this.passwordMd5 = passwordMd5;
			this.disposeTransport = disposeTransport;
			OpenError = String.Empty;
		}

		public string ChannelIdent => transport.ChannelIdent;

		public bool IsOpen => authorized && transport.IsOpen;

		public string OpenError { get; private set; }

		public bool Open()
		{
			if (IsOpen) return true;

			authorized = false;
			OpenError = String.Empty;
			if (!transport.Open())
			{
				OpenError = transport.OpenError;
				return false;
			}

			lock (random)
			{
				random.NextBytes(clientRnd);
			}

			byte[] serverRnd;
			if (!transport.Write(GetPack1(), HandshakeTimeout) ||
				!CheckResponseForStep1(transport.Read(HandshakeTimeout), out serverRnd))
			{
				return Fail("нет ответа на запрос рукопожатия");
			}

			if (!transport.Write(GetPack2(HashPassword(serverRnd)), HandshakeTimeout))
			{
				return Fail("не удалось отправить пароль");
			}

			var response = transport.Read(HandshakeTimeout);
			if (response == null || response.Length != 4 || (response[0] & 0x80) == 0 ||
				GetXOR(response, 3) != response[3])
			{
				return Fail("нет ответа на пароль");
			}
			if (response[2] != 1)
			{
				return Fail("неверный пароль");
			}

			authorized = true;
			log.Debug($"{ChannelIdent}: пароль принят.");
			return true;
		}

		public void Close()
		{
			authorized = false;
			transport.Close();
		}

		public bool Write(byte[] buffer, int timeout = 0)
		{
			return IsOpen && transport.Write(buffer, timeout);
		}

		public byte[] Read(int timeout = 0)
		{
			return IsOpen ? transport.Read(timeout) : null;
		}

		public void Dispose()
		{
			if (disposed) return;
			disposed = true;
			Close();
			if (disposeTransport)
			{
				transport.Dispose();
			}
		}

		protected virtual byte[] GetPack1()
		{
			var pack1 = new byte[] { 0x86, 6, 0, clientRnd[0], clientRnd[1], clientRnd[2], clientRnd[3], 0 };
			pack1[7] = GetXOR(pack1, 7);
			return pack1;
		}

		protected virtual byte[] GetPack2(byte[] md5PassHashed)
		{
			var pack2 = new byte[19];
			pack2[0] = 0x91;
			pack2[1] = 7;
			Array.Copy(md5PassHashed, 0, pack2, 2, 16);
			pack2[18] = GetXOR(pack2, 18);
			return pack2;
		}

		protected virtual bool CheckResponseForStep1(byte[] response, out byte[] serverRandom)
		{
			serverRandom = null;
			if (response == null || response.Length != 8 || (response[0] & 0x80) == 0 ||
				GetXOR(response, 7) != response[7])
			{
				return false;
			}
			serverRandom = new[] { response[3], response[4], response[5], response[6] };
			return true;
		}

		/// <summary>
		/// XOR первых count байтов: контрольный байт кадра.
		/// </summary>
		protected static byte GetXOR(byte[] buffer, int count)
		{
			return LonTransport.GetXOR(buffer, count);
		}

		private byte[] HashPassword(byte[] serverRnd)
		{
			using (var md5 = MD5.Create())
			{
				return md5.ComputeHash(clientRnd.Concat(passwordMd5).Concat(serverRnd).ToArray());
			}
		}

		private bool Fail(string reason)
		{
			OpenError = $"{ChannelIdent}: {reason}.";
			log.Debug(OpenError);
			transport.Close();
			return false;
		}
	}
}
