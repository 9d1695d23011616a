namespace Telvanor.WraperOpenLDV
{
    using System;

    using Core;
    using ldv;

    using BaseAdapter.Exceptions;

    /// <summary>
    /// The domain check before each device operation, and the answers to messages that other
    /// nodes send to this host.
    /// </summary>
    public partial class LonAdapter
    {
        /// <summary>
        /// Brings the interface's domain and key in line with the target address: its domain is
        /// taken as the one-byte short domain, and when that domain, the key or the encryption
        /// mode differ from the interface's, the interface's domain 0 is rewritten (keeping its
        /// subnet and node). True when nothing had to change.
        /// </summary>
        /// <exception cref="UpdateDomainException">No address, or the rewrite failed.</exception>
        protected bool CheckDomain(IAddres address)
        {
            IAddres currentAddres = addres;
            if (currentAddres == null || address == null || oTool == null)
                throw new UpdateDomainException();

            address.DomenID[0] = address.ShortDomenAddres;
            address.DomenLenght = 1;

            bool isChange = currentAddres.DomenLenght == address.DomenLenght;
            for (int i = 0; isChange && i < 6; ++i)
                isChange = currentAddres.DomenID[i] == address.DomenID[i];

            if (isChange && (!IsEqualKey(address.GetCryptoKey()) || isCryptoEnable != (address.GetCryptoKey() != null)))
                isChange = false;

            if (!isChange)
            {
                // Key and mode first, so that the rewrite goes out with the key it is meant to carry.
                CheckEncryption(address.GetCryptoKey());

                IAddres newNetAddress = new LonAddress(address.DomenID, 1, currentAddres.SegmentAddres, currentAddres.NodeAddres);
                newNetAddress.SetCryptoKey(address.GetCryptoKey());

                if (!UpdateDomain(0, newNetAddress))
                    throw new UpdateDomainException();
            }

            return isChange;
        }

        /// <summary>
        /// This host has no network variables: a query of their configuration fails.
        /// </summary>
        protected unsafe bool HandleQueryNvConfig(bool isRequest, sbyte tag, ExplicitMsg* msg)
        {
            return Answer(isRequest, tag, MakeFailure((sbyte)msg->code));
        }

        /// <summary>
        /// This host has no network variables: an update of their configuration fails.
        /// </summary>
        protected unsafe bool HandleUpdateNvConfig(bool isRequest, sbyte tag, ExplicitMsg* msg)
        {
            return Answer(isRequest, tag, MakeFailure((sbyte)msg->code));
        }

        /// <summary>
        /// Mode 0 takes the host's application offline, 1 online, 2 (reset) online; 3 (change
        /// state) is taken as it comes. Other modes fail.
        /// </summary>
        protected unsafe bool HandleSetNodeMode(bool isRequest, sbyte tag, ExplicitMsg* msg)
        {
            switch (msg->data[0])
            {
                case 0:
                    m_bOffline = true;
                    break;
                case 1:
                case 2:
                    m_bOffline = false;
                    break;
                case 3:
                    break;
                default:
                    return Answer(isRequest, tag, MakeFailure((sbyte)msg->code));
            }
            return Answer(isRequest, tag, MakeSuccess((sbyte)msg->code));
        }

        /// <summary>
        /// The host has nothing to wink; the request succeeds.
        /// </summary>
        protected unsafe bool HandleWink(bool isRequest, sbyte tag, ExplicitMsg* msg)
        {
            return Answer(isRequest, tag, MakeSuccess((sbyte)msg->code));
        }

        /// <summary>
        /// The host holds no self-identification data: the query fails.
        /// </summary>
        protected unsafe bool HandleQuerySI(bool isRequest, sbyte tag, ExplicitMsg* msg)
        {
            return Answer(isRequest, tag, MakeFailure((sbyte)msg->code));
        }

        /// <summary>
        /// A node's service-pin message (Neuron ID, then program ID) goes to OnFindDevice.
        /// </summary>
        protected unsafe bool HandleServicePin(ExplicitMsg* msg)
        {
            byte[] nid = new byte[6];
            byte[] pid = new byte[8];
            for (int i = 0; i < 6; ++i)
                nid[i] = msg->data[i];
            for (int i = 0; i < 8; ++i)
                pid[i] = msg->data[6 + i];

            FindDeviceDelegate onFindDevice = OnFindDevice;
            if (onFindDevice != null)
                onFindDevice(BitConverter.ToString(nid).Replace('-', ':'), nid, pid);

            return true;
        }

        /// <summary>
        /// Sends the response code with the request's tag; a message that is not a request gets
        /// no answer.
        /// </summary>
        private unsafe bool Answer(bool isRequest, sbyte tag, sbyte code)
        {
            if (!isRequest)
                return true;

            ExpAppBuffer response = default(ExpAppBuffer);
            response.q = (byte)((int)NI_QueueCmd.niCOMM | (int)NI_Queue.niRESPONSE);
            response.length = 3 + 11 + 1;
            response.msg_hdr0 = (byte)((tag & 0x0F) | ((int)ServiceType.REQUEST << 5));
            response.msg_hdr1 = 0x01;
            response.msg_length = 1;
            response.data.code = (byte)code;

            return putMsg(&response, (short)(response.length + 2)) == NICode.NiOK;
        }
    }
}
