/*
 * Overrides the CryptoWebPort handshake packet layouts. Each packet ends with a byte from GetXOR
 * over all bytes before it, with the four client random bytes or the hashed password in between. A
 * step-1 reply is accepted only if it is 8 bytes long, has the top bit of its first byte set and
 * ends with the matching GetXOR byte.
 */
namespace BaseAdapterTransport.Core.Transport.Impl
{
	public class CryptoUsb : CryptoWebPort
	{
		public CryptoUsb(ITransportChannel transport, byte[] md5)
			: base(transport, md5, true)
		{
		}

		protected override byte[] GetPack1()
		{
			var pack1 = new byte[]
			{
				0x86,
				6,
				1,
				clientRnd[0], clientRnd[1], clientRnd[2], clientRnd[3],
				0
			};
			pack1[pack1.Length - 1] = GetXOR(pack1, pack1.Length - 1);
			return pack1;
		}

		protected override byte[] GetPack2(byte[] md5PassHashed)
		{
			var pack2 = new byte[19];
			pack2[0] = 0x91;
			pack2[1] = 7;

			// Copies the first 16 bytes of the hashed password; a shorter array throws
			// IndexOutOfRangeException.
			for (var i = 0; i < 16; i++)
			{
				pack2[2 + i] = md5PassHashed[i];
			}

			pack2[18] = GetXOR(pack2, 18);
			return pack2;
		}

		protected override bool CheckResponseForStep1(byte[] response, out byte[] serverRandom)
		{
			serverRandom = null;
			if (response != null &&
				response.Length == 8 &&
				(response[0] & 0x80) != 0)
			{
				var xor = GetXOR(response, response.Length - 1);
				if (xor == response[response.Length - 1])
				{
					/// Все нормально
					serverRandom = new[] {
						response[3], response[4], response[5], response[6] };
					return true;
				}
			}
			return false;
		}
	}
}
