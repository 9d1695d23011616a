/*
 * Declares the operations a LON network adapter offers: opening and closing a port, reading and
 * writing device memory, sending commands, managing addresses and domains, finding devices and
 * querying status and statistics. Most device operations take an IAddres naming the target, and
 * results come back as BaseMessage, bool or IAddres. The contract extends IDisposable, so whoever
 * holds an adapter disposes it.
 */
using System;
using System.Collections.Generic;
using Core.Adapters;

namespace Core
{
    /// <summary>
    /// A LON network adapter: the contract the OpenLDV adapter and the panel adapters share.
    /// </summary>
    public interface IAdapter : IDisposable
    {
        AdapterDescription Description { get; }

        List<string> EnumDevice();
        IntPtr GetHPort();
        bool HasLon();
        bool HasNid();
        bool IsOpen();
        void Open(string name);
        void OpenWithAddress(string name, IAddres addres, byte[] key);
        void Close();
        int GetRevision(int revision);
        int GetVersion();
        string GetInterfaceName();
        AdapterTypesEnum GetAdapterType();

        bool SwitchEncript(IAddres address, byte[] newKey, bool setAutMode, bool reset);
        /// <summary>
        /// The delegate gets each device that announces itself as its Neuron ID string and its raw
        /// Neuron ID and program ID bytes.
        /// </summary>
        void SetDelegate(FindDeviceDelegate findDelegate);
        void DeleteDelegate(FindDeviceDelegate findDelegate);
        bool Subscribe();
        bool Unsubscribe();

        BaseMessage Read(IAddres addres, int size, int offset, AdapterMemoryOperations operation);
        bool Write(IAddres addres, byte[] data, int size, int offset, AdapterMemoryOperations operation);
        bool MemSet(IAddres address, int offset, short size, byte mask);
        BaseMessage SetCommand(IAddres addres, int command, byte[] data, int size);
        BaseMessage ReadWriteBrasletData(IAddres addres, int command, byte[] data, int size);

        bool UpdateAddress(IAddres destinationAddress, bool isKsg);
        bool UpdateAddressByIndex(IAddres destinationAddress, int index, int address);
        bool LeaveDomain(IAddres destinationAddress);
        IAddres QueryDomain(IAddres address, int index);
        bool UpdateDomain(IAddres destinationAddress, IAddres newAddress);

        /// <summary>
        /// These return IAddres, whose Nid and Pid hold the Neuron ID and Program ID.
        /// </summary>
        IAddres FindDevice(IAddres addres);
        IAddres GetAdapterNid();
        IAddres GetNid(IAddres address);
        IAddres GetAddress();
        void SetAddress(IAddres address);

        void Wink(IAddres address);
        bool Reset(IAddres addres);
        bool SetNodeMode(IAddres address, byte mode, byte state);
        BaseMessage QueryStatus(IAddres address);
        bool ChecksumRecalculate(IAddres address);
        bool ClearStatus(IAddres address);
        IRetrieveStatus GetStatistics();
        BaseMessage QueryConfigData(IAddres address);

        bool OpeningCaseBEV();
        bool IsBusy(int timeout);
    }
}
