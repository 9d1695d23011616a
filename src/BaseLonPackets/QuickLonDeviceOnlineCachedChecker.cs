using System;
using System.Collections.Concurrent;
using System.Linq;
using BaseAdapter.Exceptions;
using Core;
using Core.DeviceTypes;
using Core.SApi.Collections;
using Core.tree;
using Core.Utils;

namespace BaseLonPackets
{
	/// <summary>
	/// Caches online answers per device address and treats devices seen under a
	/// broadcast-to-segment address as reachable by Nid for a while.
	/// </summary>
	public class QuickLonDeviceOnlineCachedChecker
	{
		private readonly IAdapter adapter;
		private readonly TimedConcurrentDictionary<AddressDto, NidDto> onlineDevices;
		private readonly TimedConcurrentDictionary<NidDto, NidDto> configuringDevices;
		private volatile bool initialized;
		private volatile bool disabled;
		private int recordSize;

		public QuickLonDeviceOnlineCachedChecker(IAdapter lonAdapter)
		{
			// Online entries live 60000 ms (one minute), so a device that drops off is noticed
			// within about a minute of its last positive check.
			onlineDevices = new TimedConcurrentDictionary<AddressDto, NidDto> { TimeToLive = 60000 };
			// Devices addressed through node 0 stay marked reachable by Nid for 300000 ms (five
			// minutes).
			configuringDevices = new TimedConcurrentDictionary<NidDto, NidDto> { TimeToLive = 300000 };
			adapter = lonAdapter ?? throw new ArgumentNullException(nameof(lonAdapter));
		}

		public bool IsOnline(IAddres address)
		{
			if (address == null)
			{
				throw new ArgumentNullException(nameof(address));
			}
			// Перехватчик адреса выключен - считаем всех онлайн
			if (disabled)
			{
				return true;
			}
			// контроллер сегмента
			if (address.NodeAddres == 1)
			{
				return true;
			}
			// всё сегмент
			if (address.NodeAddres == 0)
			{
				if (address.Nid != null)
				{
					configuringDevices.AddOrUpdate(new NidDto(address.Nid), nidDto => nidDto, (nidDto, nidDto2) => nidDto);
				}
				return true;
			}
			var addressDto = new AddressDto(address);
			if (onlineDevices.ContainsKey(addressDto))
			{
				return true;
			}
			// A device recently reached through node 0 counts as online even when its own address
			// has no cached entry.
			if (address.Nid != null && configuringDevices.ContainsKey(new NidDto(address.Nid)))
			{
				return true;
			}
			var isOnline = InternalIsOnline(address);
			if (isOnline)
			{
				onlineDevices.AddOrUpdate(
					addressDto,
					addrDto => (addrDto.Address.Nid == null ? null : new NidDto(addrDto.Address.Nid)),
					(addrDto, nidDto) => nidDto);
				return isOnline;
			}
			// A negative answer is not cached, and any old positive entry is dropped so the next
			// call reads the table again.
			onlineDevices.TryRemove(addressDto, out var _);
			return isOnline;
		}

		/// <summary>
		/// Определить доступность сої по лонворксу. Используется первый байт, в котором выставлен бит SOI_REPORT
		/// Для сой под режим программирования этот бит всегда сброшен
		/// </summary>
		private bool InternalIsOnline(IAddres address)
		{
			if (address == null)
			{
				throw new ArgumentNullException(nameof(address));
			}
			// The first call detects the controller type and may set disabled, which the check
			// just below depends on.
			if (!initialized)
			{
				Initialize(GetKsgAddress(address));
			}
			// Перехватчик адреса выключен - считаем всех онлайн
			if (disabled)
			{
				return true;
			}
			// Нулевой размер записи - считаем всегда доступным
			if (recordSize == 0)
			{
				return true;
			}
			// Each node has one fixed-size record in the controller table, indexed by node
			// address; for example node 3 with 8-byte records is read at offset 24.
			var readOffset = address.NodeAddres * recordSize;
			var ksgAddress = GetKsgAddress(address);
			var useSize = recordSize;
			var message = adapter.Read(ksgAddress, useSize, readOffset, AdapterMemoryOperations.MainIntRAM);
			if (message?.Data == null || message.Data.Length != useSize)
			{
				// A short or missing reply throws instead of reporting offline, so read failures
				// are not cached as absence.
				throw new ReadAdapterException();
			}

			// Если все байты нулевые - считаем онлайн
			if (message.Data.All(b => b == 0))
			{
				return true;
			}
			// Bit 0x80 of the first byte set means not online; a clear bit means online.
			return (message.Data[0] & 0x80) == 0;
		}

		/// <summary>
		/// Адрес контроллера сегмента (ДУ 1) для address
		/// </summary>
		private static IAddres GetKsgAddress(IAddres address)
		{
			// Copies the address so that changing the node, Nid and Pid does not alter the
			// caller's object.
			var ksgAddress = address.ToIAddres();
			ksgAddress.NodeAddres = 1;
			ksgAddress.Nid = null;
			ksgAddress.Pid = null;
			return ksgAddress;
		}

		private DeviceDescription GetSegmentControllerDescription(IAddres ksgAddress)
        {
            var reply = adapter.Read(ksgAddress, 1, 0, AdapterMemoryOperations.MainIntRAM);
			var data = reply?.Data;
			if (data == null || data.Length != 1)
			{
				return null;
			}
			// The first byte packs the subtype in its top 3 bits and the device type in its low 5
			// bits.
			var type = data[0] & 0x1F;
	        var subType = (data[0] >> 5) & 0x07;
	        return new DeviceDescription(type, subType);
        }

        /// <summary>
        /// Определить тип контроллера сегмента. Если не получилось - поведение перехвата адреса выключается
        /// </summary>
        private void Initialize(IAddres ksgAddress)
        {
			var desc = GetSegmentControllerDescription(ksgAddress);
	        // Set before the type checks so detection runs only once, even when it ends in
	        // disabled mode.
	        initialized = true;
			// Panel2Pro and RRI-family controllers keep 8-byte records, Rropi keeps 5-byte
			// records; any other type, or no answer, turns the check off.
			if (desc != null && (desc.IsPanel2Pro() || desc.IsRRI() || desc.IsRRI2()))
			{
				recordSize = 8;
				disabled = false;
				return;
			}
			if (desc != null && desc.IsRropi())
			{
				recordSize = 5;
				disabled = false;
				return;
			}
	        recordSize = 0;
	        disabled = true;	
        }

        #region NidDto

		/// <summary>
		/// Key that compares Nid arrays by content, with the hash computed once when the key is
		/// created.
		/// </summary>
		private class NidDto : IEquatable<NidDto>
		{
			private readonly int hashCode;

			public NidDto(byte[] nid)
			{
				Nid = nid ?? throw new ArgumentNullException(nameof(nid));
				hashCode = Arrays.GetHashCode(nid);
			}

			public byte[] Nid { get; }

			#region Equals

			/// <summary>Indicates whether the current object is equal to another object of the same type.</summary>
			/// <param name="other">An object to compare with this object.</param>
			/// <returns>true if the current object is equal to the <paramref name="other">other</paramref> parameter; otherwise, false.</returns>
			public bool Equals(NidDto other)
			{
				if (other == null)
				{
					return false;
				}
				// Arrays.Equal compares content, so two equal Nids held in different arrays match.
				return ReferenceEquals(this, other) || Nid.Equals(other.Nid) || Arrays.Equal(Nid, other.Nid);
			}

			/// <summary>Determines whether the specified object is equal to the current object.</summary>
			/// <param name="obj">The object to compare with the current object. </param>
			/// <returns>true if the specified object  is equal to the current object; otherwise, false.</returns>
			public override bool Equals(object obj)
			{
				if (obj == null)
				{
					return false;
				}
				return ReferenceEquals(this, obj) || obj.GetType() == GetType() && Equals((NidDto)obj);
			}
        
			/// <summary>Serves as a hash function for a particular type. </summary>
			/// <returns>A hash code for the current <see cref="T:System.Object"></see>.</returns>
			public override int GetHashCode()
			{
				return hashCode;
			}

			#endregion
		}

		#endregion

		#region AddressDto

		/// <summary>
		/// Key that matches addresses by domain, segment and node; Nid and Pid do not affect the
		/// hash.
		/// </summary>
		private class AddressDto : IEquatable<AddressDto>
		{
			private readonly int hashCode;

			public AddressDto(IAddres address)
			{
				Address = address ?? throw new ArgumentNullException(nameof(address));
				// Each part is shifted into its own byte, so addresses that differ in domain,
				// segment or node give different hashes.
				hashCode = 0xBEEF ^ (address.ShortDomenAddres << 24) ^ (address.SegmentAddres << 16) ^ (address.NodeAddres << 8);
			}

			public IAddres Address { get; }

			#region Equals

			/// <summary>Indicates whether the current object is equal to another object of the same type.</summary>
			/// <param name="other">An object to compare with this object.</param>
			/// <returns>true if the current object is equal to the <paramref name="other">other</paramref> parameter; otherwise, false.</returns>
			public bool Equals(AddressDto other)
			{
				if (other == null)
				{
					return false;
				}
				return ReferenceEquals(this, other) || Address.Equals(other.Address) || Address.IsEqual(other.Address);
			}

			/// <summary>Determines whether the specified object is equal to the current object.</summary>
			/// <param name="obj">The object to compare with the current object. </param>
			/// <returns>true if the specified object  is equal to the current object; otherwise, false.</returns>
			public override bool Equals(object obj)
			{
				if (obj == null)
				{
					return false;
				}
				return ReferenceEquals(this, obj) || obj.GetType() == GetType() && Equals((AddressDto)obj);
			}
        
			/// <summary>Serves as a hash function for a particular type. </summary>
			/// <returns>A hash code for the current <see cref="T:System.Object"></see>.</returns>
			public override int GetHashCode()
			{
				return hashCode;
			}

			#endregion
		}

		#endregion
	}
}
