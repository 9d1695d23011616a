using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using BaseAdapter.Exceptions;
using BaseAdapterTransport.Core.Transport;
using BaseLonPackets.Packets;
using Core.Adapters;
using Core.SApi;
using log4net;

namespace BaseLonPackets.Transport
{
	/// <summary>
	/// The port of a com-wb adapter reached through a panel: LonTransport frames over the transport
	/// channel that TransportChannelFactory makes of the adapter name (a connection string).
	/// </summary>
	/// <remarks>
	/// Each frame sent gets one answer frame. A packet goes out as ToLonData(packet bytes) and its
	/// answer is checked by CheckReply, which also gives the encryption mode; the poll frame
	/// (GetLonResponseCommand) takes the next packet the adapter received from the network, an
	/// answer without data meaning none yet. While a node's answer is polled for, service-pin
	/// announcements that come first are kept for ReadNID.
	/// </remarks>
	public class PanelPort : IPsAPI
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// How long a node's answer is polled for when no timeout is given, ms.
		/// </summary>
		public const int DefaultTimeout = 3000;

		private const int PollInterval = 20;
		private const int AnnouncementSize = 19;

		private readonly ITransportChannel channel;
		private readonly object sync = new object();
		private readonly Queue<byte[]> announcements = new Queue<byte[]>();
		private byte[] pending = new byte[0];
		private volatile bool opened;

		/// <param name="adapterName">The connection string (see TransportChannelFactory).</param>
		/// <param name="description">Filled by the factory with how the adapter is reached.</param>
		public PanelPort(string adapterName, AdapterDescription description)
		{
			channel = new TransportChannelFactory().CreateTransportChannel(adapterName, description, out _);
		}

		/// <summary>
		/// Open from Open to Close; the channel below reconnects by itself on the next write.
		/// </summary>
		public bool IsOpen => opened;

		/// <summary>
		/// A transport channel has no handle of the system.
		/// </summary>
		public IntPtr HPort => IntPtr.Zero;

		public bool EncryptionMode { get; private set; }

		public bool Open()
		{
			lock (sync)
			{
				try
				{
					opened = channel.Open();
				}
				catch (OpenAdapterException e)
				{
					log.Debug($"{channel.ChannelIdent}: {e.Message}");
					opened = false;
				}
				pending = new byte[0];
				return opened;
			}
		}

		public void Close()
		{
			lock (sync)
			{
				opened = false;
				channel.Close();
				pending = new byte[0];
				announcements.Clear();
			}
		}

		public byte[] ReadRAM(int offset, int size, int timeout)
		{
			return ReadFromRS(new Read(size, offset, MemType.AdapterRAM).GetData(), timeout);
		}

		public byte[] SendQueryAndGetReply(byte[] data)
		{
			return SendQueryAndGetReply(data, 0);
		}

		public byte[] SendQueryAndGetReply(byte[] data, int timeout)
		{
			lock (sync)
			{
				return Exchange(LonTransport.ToLonData(data)) == null ? null : Poll(timeout, true);
			}
		}

		public byte[] ReadFromRS(byte[] data)
		{
			return ReadFromRS(data, 0);
		}

		public byte[] ReadFromRS(byte[] data, int timeout)
		{
			lock (sync)
			{
				var reply = Exchange(LonTransport.ToLonData(data), timeout);
				return reply == null ? null : LonTransport.GetDataFromLonReply(reply);
			}
		}

		public bool Write(byte[] data)
		{
			return Write(data, 0);
		}

		public bool Write(byte[] data, int timeout)
		{
			lock (sync)
			{
				return Exchange(LonTransport.ToLonData(data), timeout) != null;
			}
		}

		public byte[] Read(int timeout)
		{
			lock (sync)
			{
				return Poll(timeout, true);
			}
		}

		/// <summary>
		/// Drops what is waiting: bytes read ahead, kept announcements and the packets the adapter
		/// holds.
		/// </summary>
		public void ClearBuff()
		{
			lock (sync)
			{
				pending = new byte[0];
				announcements.Clear();
				while (Poll(-1, false) != null)
				{
				}
			}
		}

		public byte[] ReadNID()
		{
			lock (sync)
			{
				if (announcements.Count > 0)
				{
					return announcements.Dequeue();
				}
				byte[] packet;
				// Answers that nobody waits for any more are dropped.
				while ((packet = Poll(-1, false)) != null && !IsAnnouncement(packet))
				{
				}
				return packet;
			}
		}

		private static bool IsAnnouncement(byte[] packet)
		{
			return packet.Length == AnnouncementSize && packet[1] == (byte)MessageCode.NM_service_pin;
		}

		/// <summary>
		/// The next packet received from the network, polled for up to timeout ms (0: the default,
		/// below 0: one poll); null when none comes.
		/// </summary>
		private byte[] Poll(int timeout, bool keepAnnouncements)
		{
			var watch = Stopwatch.StartNew();
			while (true)
			{
				var reply = Exchange(LonTransport.GetLonResponseCommand());
				if (reply == null)
				{
					return null;
				}
				var packet = LonTransport.GetDataFromLonReply(reply);
				if (packet != null && keepAnnouncements && IsAnnouncement(packet))
				{
					announcements.Enqueue(packet);
					continue;
				}
				if (packet != null || watch.ElapsedMilliseconds >= (timeout == 0 ? DefaultTimeout : timeout))
				{
					return packet;
				}
				Thread.Sleep(PollInterval);
			}
		}

		/// <summary>
		/// Sends a frame and reads its answer (timeout 0: the channel's own); the answer when
		/// CheckReply passes it, else null.
		/// </summary>
		private byte[] Exchange(byte[] frame, int timeout = 0)
		{
			if (!opened || !channel.Write(frame, timeout))
			{
				return null;
			}
			var reply = ReadFrame(timeout);
			if (reply == null)
			{
				return null;
			}
			if (!LonTransport.CheckReply(reply, reply.Length, true, out var error, out var encryption))
			{
				log.Debug($"{channel.ChannelIdent}: отказ адаптера, код {error}");
				return null;
			}
			EncryptionMode = encryption;
			return reply;
		}

		/// <summary>
		/// One answer frame (0x9D, length, status, data, XOR), however the channel splits the bytes;
		/// bytes before its start (the padding of USB packets) are skipped.
		/// </summary>
		private byte[] ReadFrame(int timeout)
		{
			while (true)
			{
				var start = Array.IndexOf(pending, (byte)0x9D);
				pending = start < 0 ? new byte[0] : pending.Skip(start).ToArray();
				if (pending.Length >= 2 && pending.Length >= pending[1] + 4)
				{
					var frame = pending.Take(pending[1] + 4).ToArray();
					pending = pending.Skip(frame.Length).ToArray();
					return frame;
				}
				var data = channel.Read(timeout);
				if (data == null)
				{
					return null;
				}
				pending = pending.Concat(data).ToArray();
			}
		}
	}
}
