/*
 * Builds an address-table update. Byte 0 of data holds the table index, followed by the record
 * GetMap produces from a broadcast, point-to-point or group structure; unused trailing bytes stay
 * 0. The first constructor targets the adapter itself and copies data into its 6-byte command. The
 * two network constructors size command as 6 data bytes plus a 9-byte header when the destination
 * node is 0, or a 4-byte header otherwise. The constructors differ mainly in how the index selects
 * the record. IsReply accepts a reply whose first byte has the top bit set and whose second byte
 * is 0x26.
 */
using System;
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
    public class UpdateAddress : BaseServiceCommand, IRequest
    {
        /// <summary>
        /// Установка только логических и ксг(не уникальных) адресов
        /// </summary>        
        public UpdateAddress(Core.IAddres address, byte index, bool authMode)
            : base(null, CommandType.UpdateAddress, authMode)
        {
            messageCode = MessageCode.NM_update_address;
            // Both buffers are 6 bytes. In this form the base class gets no destination address,
            // so no header space is reserved.
            command = new byte[6];
            data = new byte[6];
            typeService = ServiceType.REQUEST;
            // Stays null when no case matches, which the check after the switch relies on.
            Core.Programmers.DataMapTable map = null;
            
            // The address parameter is read only for indexes 1 and 2; for the other indexes its
            // value is never used.
            data[0] = index;

            // Index 0 writes a broadcast entry, 1 a point-to-point entry to node 1 in the given
            // segment, 2 a group entry using the segment as group number, 3 to 7 an empty entry.
            switch (index)
            {
                case 0:
                    // Broadcast record on subnet 0. The same Rpt_timer 5, Retry 3 and Tx_timer 9
                    // appear in the point-to-point records below.
                    map = new Structs.SendBcast
                              {
                                  Type = 3,
                                  Domain = 0,
                                  Rsvd0 = 0,
                                  Backlog = 8,
                                  Rpt_timer = 5,
                                  Retry = 3,
                                  Rsvd1 = 0,
                                  Tx_timer = 9,
                                  Subnet =  0
                              };    
                    break;
                case 1:
                    // For example, a segment of 5 gives a record for node 1 on subnet 5.
                    map = new Structs.SendSnode
                              {                                  
                                  Type = 1,
                                  Domain = 0,
                                  Rpt_timer = 5,
                                  Retry = 3,
                                  Rsvd0 = 0,
                                  Tx_timer = 9,
                                  Subnet = address.SegmentAddres,
                                  Node = 1
                              };
                    break;
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                    // The group number is the segment value itself, so segment 5 writes group 5
                    // with group size 1 and member 0.
                    if (index == 2)
                    {
                        map = new Structs.SendGroup
                                  {                                      
                                      Type = 1,
                                      GrSize = 1,
                                      Domain = 0,
                                      Member = 0,
                                      Group = address.SegmentAddres,
                                      Retry = 2,
                                      Rpt_timer = 5,
                                      Rcv_timer = 1,
                                      Tx_timer = 5
                                  };
                    }
                    else
                    {
                        // Type 0 with zero subnet and node is the record written for indexes 3 to
                        // 7.
                        map = new Structs.SendSnode
                                  {
                                      Type = 0x00,
                                      Domain = 0,
                                      Rpt_timer = 5,
                                      Retry = 3,
                                      Rsvd0 = 0,
                                      Tx_timer = 9,
                                      Subnet = 0x00,
                                      Node = 0x00
                                  };
                    }
                    break;
            }
            // Indexes above 7 leave the record zeroed apart from the index byte.
            if (map == null)
                return;
            // GetMap serializes whichever record was chosen; the switch leaves map null only for
            // indexes above 7.
            byte[] byts = map.GetMap();
            // The record goes after the index byte, so it must be at most 5 bytes long.
            Array.Copy(byts, 0, data, 1, byts.Length);
            // Only this local form copies data into command itself.
            Array.Copy(data, 0, command, 0, data.Length);
        }

        /// <summary>
        /// Network form; isKsg decides whether index 2 writes a group entry or an empty one.
        /// </summary>
        public UpdateAddress(Core.IAddres address, byte index, bool isKsg, bool authMode)
            : base(address, CommandType.SendPacket, authMode)
        {
            messageCode = MessageCode.NM_update_address;
            data = new byte[6];
            typeService = ServiceType.REQUEST;

            // The header size follows the destination, not the index. Node 0 means the 6-byte ID
            // and a 15-byte command; any other node gives a 10-byte command.
            if (address.NodeAddres == 0)
            {
                typeAddres = AddresType.NeuronID;
                command = new byte[data.Length + 9];
            }
            else
            {
                typeAddres = AddresType.SubnetNode;
                command = new byte[data.Length + 4];
            }

            Core.Programmers.DataMapTable map = null;

            data[0] = index;
           
            // Same records as the local form for indexes 0, 1 and 3 to 7; only index 2 also
            // depends on isKsg.
            switch (index)
            {
                case 0:
                    map = new Structs.SendBcast
                    {
                        Type = 3,
                        Domain = 0,
                        Rsvd0 = 0,
                        Backlog = 8,
                        Rpt_timer = 5,
                        Retry = 3,
                        Rsvd1 = 0,
                        Tx_timer = 9,
                        Subnet = 0
                    };
                    break;
                case 1:
                    map = new Structs.SendSnode
                    {
                        Type = 1,
                        Domain = 0,
                        Rpt_timer = 5,
                        Retry = 3,
                        Rsvd0 = 0,
                        Tx_timer = 9,
                        Subnet = address.SegmentAddres,
                        Node = 1
                    };
                    break;
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                    // Without isKsg, index 2 is cleared like 3 to 7.
                    if (isKsg && index == 2)
                    {
                        // With isKsg set, this is the same group record as the local form,
                        // numbered by the destination's segment.
                        map = new Structs.SendGroup
                        {
                            Type = 1,
                            GrSize = 1,
                            Domain = 0,
                            Member = 0,
                            Group = address.SegmentAddres,
                            Retry = 2,
                            Rpt_timer = 5,
                            Rcv_timer = 1,
                            Tx_timer = 5
                        };
                    }
                    else
                    {
                        map = new Structs.SendSnode
                        {
                            Type = 0x00,
                            Domain = 0,
                            Rpt_timer = 5,
                            Retry = 3,
                            Rsvd0 = 0,
                            Tx_timer = 9,
                            Subnet = 0x00,
                            Node = 0x00
                        };
                    }
                    break;
            }
            // Indexes above 7 leave data as the index byte followed by five zero bytes.
            if (map == null)
                return;
            byte[] byts = map.GetMap();
            // Unlike the local form, nothing is copied into command here.
            Array.Copy(byts, 0, data, 1, byts.Length);
        }

        /// <summary>
        /// Index 0 writes a broadcast entry; any other index writes a point-to-point entry to the
        /// given node in the destination's segment.
        /// </summary>
        public UpdateAddress(Core.IAddres destinationAddress, byte index, byte address, bool authMode)
            : base(destinationAddress, CommandType.SendPacket, authMode)
        {
            messageCode = MessageCode.NM_update_address;
            // data is again 6 bytes: the index plus up to 5 record bytes.
            data = new byte[6];
            typeService = ServiceType.REQUEST;

            if (destinationAddress.NodeAddres == 0)
            {
                typeAddres = AddresType.NeuronID;
                command = new byte[data.Length + 9];
            }
            else
            {
                typeAddres = AddresType.SubnetNode;
                command = new byte[data.Length + 4];
            }
            
            data[0] = index;
            // map is assigned on both branches, so no null check follows. Every index, including
            // ones above 7, produces a record.
            Core.Programmers.DataMapTable map;
            if (index == 0)
            {
                map = new Structs.SendBcast
                {
                    Type = 3,
                    Domain = 0,
                    Rsvd0 = 0,
                    Backlog = 8,
                    Rpt_timer = 5,
                    Retry = 3,
                    Rsvd1 = 0,
                    Tx_timer = 9,
                    Subnet = 0
                };
            }
            else 
            {
                // For example, index 3, address 12 and a destination in segment 4 write a
                // point-to-point record to node 12 on subnet 4.
                map = new Structs.SendSnode
                {
                    Type = 1,
                    Domain = 0,
                    Rpt_timer = 5,
                    Retry = 3,
                    Rsvd0 = 0,
                    Tx_timer = 9,
                    Subnet = destinationAddress.SegmentAddres,
                    Node = address
                };
            }

            // As in the other network form, only data is filled. The byte named address is the
            // target node written into the record, not the destination device.
            byte[] byts = map.GetMap();
            Array.Copy(byts, 0, data, 1, byts.Length);
        }



        /// <summary>
        /// One check serves all three constructors. A null or empty reply and the single 0x10 byte
        /// are rejected before the code is compared.
        /// </summary>
        public bool IsReply(byte[] reply)
        {
            // Проверить размер ответа
            if (reply == null || reply.Length == 0)
                return false;

            if (reply.Length == 1 && reply[0] == 0x10)
                return false;
            // Проверить код ответной команды
            if ((reply[0] & 0x80) == 0 || reply.Length < 2 || reply[1] != 0x26)
                return false;

            return true;
        }
    }
}
