/*
 * Builds a node-mode packet whose service type and payload depend on the mode, addressed by Neuron
 * ID when the node address is zero and by subnet/node otherwise. The mode is kept so the SetAddres
 * override can lay out an ID-addressed header differently for mode 2. SetAddres writes the address
 * part of command and sets dataOffset to where data begins. IsReply rejects empty input, a lone
 * 0x10, replies shorter than two bytes and response code 0x0C.
 */
using System;
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
    public class SetNodeMode : BaseCommand, IRequest
    {
        /// <summary>
        /// Kept so SetAddres can decide whether an ID-addressed header carries the segment byte.
        /// </summary>
        private byte mode;
        public SetNodeMode(Core.IAddres addres, byte mode, byte state, bool authMode)
            : base(addres, authMode)
        {
            this.mode = mode;
            commandType = CommandType.SendPacket;
            messageCode = MessageCode.NM_set_node_mode;
            // Modes 0 and 1 are acknowledged and modes 2 and 4 are unacknowledged, each with the
            // mode as the only data byte. Any other mode, such as 3 or 5, is a request that also
            // carries state; state is dropped for the listed modes.
            switch (mode)
            {
                case 0:
                case 1:
                    typeService = ServiceType.ACKN;
                    data = new byte[1];
                    data[0] = mode;
                    break;
                case 2:
                case 4:
                    typeService = ServiceType.UNACKD;
                    data = new byte[1];
                    data[0] = mode;
                    break;
                default:
                    typeService = ServiceType.REQUEST;
                    data = new byte[2];
                    data[0] = mode;
                    data[1] = state;
                    break;
            }
            if (addres.NodeAddres == 0)
            {
                typeAddres = AddresType.NeuronID;
                command = new byte[data.Length + 9];
            }
            else
            {
                typeAddres = AddresType.SubnetNode;
                command = new byte[data.Length + 4];
            }
        }

        /// <summary>
        /// Fills the header bytes from Addres and sets dataOffset to 4, or to 9 for ID addressing.
        /// It returns false without writing when there is no address or the type is unknown.
        /// </summary>
        protected override bool SetAddres(AddresType type)
        {
            if (Addres == null)
                return false;
            byte addressBits;
            switch (type)
            {
                case AddresType.SubnetNode:
                    addressBits = 0x00;
                    command[2] = Addres.SegmentAddres;                                        
                    command[3] = Addres.NodeAddres;
                    dataOffset = 4;
                    break;
                case AddresType.Tag:
                    addressBits = 0x08;
                    command[2] = Addres.SegmentAddres;
                    // Tag addressing puts 0 in the node slot, and broadcast puts 0x80.
                    command[3] = 0;                 
                    dataOffset = 4;
                    break;
                case AddresType.BroadcastGroup:
                    addressBits = 0x10;
                    command[2] = Addres.SegmentAddres;                
                    command[3] = 0x80; 
                    dataOffset = 4;
                    break;
                case AddresType.NeuronID:
                    addressBits = 0x18;
                    // Byte 2 holds the segment only in mode 2 and is otherwise 0. The ID is copied
                    // from index 3, so a six-byte ID fills indexes 3–8 and data begins at 9.
                    // Example: mode 2 with segment 5 gives command[2] = 5.
                    command[2] = (mode == 2) ? Addres.SegmentAddres : (byte)0;
                    Array.Copy(Addres.Nid, 0x00, command,
                                3,
                                Addres.Nid.Length);
                    dataOffset = 9;
                    break;
                default:
                    return false;
            }
           
            // The address bits are ORed in, so bits already in command[1] stay.
            command[1] |= addressBits;
            return true;
        }

        public bool IsReply(byte[] reply)
        {
            // Проверить размер ответа
            if (reply == null || reply.Length == 0)
                return false;

            if (reply.Length == 1 && reply[0] == 0x10)
                return false;
            
            // A second byte of 0x0C rejects the reply. Any other code passes, and the high bit of
            // the first byte is not checked.
            if (reply.Length < 2 || reply[1] == 0x0C)
                return false;

            return true;
        }
    }
}
