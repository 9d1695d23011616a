/*
 * Holds one five-byte subnet/node address table entry as eight fields packed into a single
 * DataMapRow. Each setter keeps the value in its field and writes it into the row item of the same
 * column index. GetMap returns that row buffer.
 */
using Core.Programmers;

namespace BaseLonPackets.Structs
{
  /// <summary>
  /// Five-byte subnet/node send address; columns use the same layout as in SendBcast.
  /// </summary>
  public class SendSnode: DataMapTable
  {
    private const int rowSize = 5;
    private const int tableOffset = 0;
    private const int rows = 1;
    /// <summary>
    /// The item indexes here differ from SendBcast: Domain is item 2 and Subnet is item 7, matching
    /// the column order below.
    /// </summary>
    private byte type;
    private byte node;
    private byte domain;
    private byte retry;
    private byte rpt_timer;
    private byte tx_timer;
    private byte rsvd0;
    private byte subnet;
    private readonly DataMapRow row;

    public byte Type
    {
      get { return type; }
      set
      {
        type = value;
        row.GetItem(0).SetValue(type);
      }
    }

    public byte Node
    {
      get { return node; }
      set
      {
        node = value;
        row.GetItem(1).SetValue(node);
      }
    }

    public byte Domain
    {
      get { return domain; }
      set
      {
        domain = value;
        row.GetItem(2).SetValue(domain);
      }
    }

    public byte Retry
    {
      get { return retry; }
      set
      {
        retry = value;
        row.GetItem(3).SetValue(retry);
      }
    }

    public byte Rpt_timer
    {
      get { return rpt_timer; }
      set
      {
        rpt_timer = value;
        row.GetItem(4).SetValue(rpt_timer);
      }
    }

    public byte Tx_timer
    {
      get { return tx_timer; }
      set
      {
        tx_timer = value;
        row.GetItem(5).SetValue(tx_timer);
      }
    }

    public byte Rsvd0
    {
      get { return rsvd0; }
      set
      {
        rsvd0 = value;
        row.GetItem(6).SetValue(rsvd0);
      }
    }

    public byte Subnet
    {
      get { return subnet; }
      set
      {
        subnet = value;
        row.GetItem(7).SetValue(subnet);
      }
    }

    public SendSnode() : base(DataMapType.AddressTableEntry, rowSize, tableOffset, rows)
    {
      // Type takes all of byte 0.
      SetColumn(0, 1, 0, 0, 0);
      // Byte 1 holds the node in its low 7 bits and the domain in bit 7, so node values go up to
      // 127.
      SetColumn(1, 0, 7, 1, 0);
      SetColumn(2, 0, 1, 1, 7);
      // Retry and repeat timer share byte 2, and transmit timer and Rsvd0 share byte 3, four bits
      // each at bit offsets 0 and 4.
      SetColumn(3, 0, 4, 2, 0);
      SetColumn(4, 0, 4, 2, 4);
      SetColumn(5, 0, 4, 3, 0);
      SetColumn(6, 0, 4, 3, 4);
      // Subnet takes all of byte 4.
      SetColumn(7, 1, 0, 4, 0);
      row = new DataMapRow(this);
      SetRow(0, row);
    }

    public override byte[] GetMap()
    {
      return row.Data;
    }

    /// <summary>
    /// The array goes only to the row; the cached fields behind the getters are left unchanged.
    /// </summary>
    public override void SetMap(byte[] arr)
    {
      row.SetMap(arr);
    }
  }
}
