/*
 * Holds one five-byte group address table entry as nine fields packed into a single DataMapRow.
 * Each property setter keeps the value in its own field and writes it into the row item whose
 * index matches the column set in the constructor. GetMap then returns that row's buffer, so the
 * bytes are ready without a separate build step.
 */
using Core.Programmers;

namespace BaseLonPackets.Structs
{
  /// <summary>
  /// Five-byte group send address; columns use the same layout as in SendBcast.
  /// </summary>
  public class SendGroup: DataMapTable
  {
    /// <summary>
    /// The base table gets one row of five bytes at offset 0.
    /// </summary>
    private const int rowSize = 5;
    private const int tableOffset = 0;
    private const int rows = 1;
    private byte grsize;
    private byte type;
    private byte member;
    private byte domain;
    private byte retry;
    private byte rpt_timer;
    private byte tx_timer;
    private byte rcv_timer;
    private byte group;
    private readonly DataMapRow row;

    public byte GrSize
    {
      get { return grsize; }
      set
      {
        grsize = value;
        row.GetItem(0).SetValue(grsize);
      }
    }

    /// <summary>
    /// Every setter's GetItem index must match the column index defined in the constructor;
    /// renumbering a column means changing the setter too.
    /// </summary>
    public byte Type
    {
      get { return type; }
      set
      {
        type = value;
        row.GetItem(1).SetValue(type);
      }
    }

    public byte Member
    {
      get { return member; }
      set
      {
        member = value;
        row.GetItem(2).SetValue(member);
      }
    }

    public byte Domain
    {
      get { return domain; }
      set
      {
        domain = value;
        row.GetItem(3).SetValue(domain);
      }
    }

    public byte Retry
    {
      get { return retry; }
      set
      {
        retry = value;
        row.GetItem(4).SetValue(retry);
      }
    }

    public byte Rpt_timer
    {
      get { return rpt_timer; }
      set
      {
        rpt_timer = value;
        row.GetItem(5).SetValue(rpt_timer);
      }
    }

    public byte Tx_timer
    {
      get { return tx_timer; }
      set
      {
        tx_timer = value;
        row.GetItem(6).SetValue(tx_timer);
      }
    }

    public byte Rcv_timer
    {
      get { return rcv_timer; }
      set
      {
        rcv_timer = value;
        row.GetItem(7).SetValue(rcv_timer);
      }
    }

    public byte Group
    {
      get { return group; }
      set
      {
        group = value;
        row.GetItem(8).SetValue(group);
      }
    }

    public SendGroup() : base(DataMapType.AddressTableEntry, rowSize, tableOffset, rows)
    {
      // Byte 0 holds the group size in its low 7 bits and the type in bit 7.
      SetColumn(0, 0, 7, 0, 0);
      SetColumn(1, 0, 1, 0, 7);
      // Byte 1 holds the member number in its low 7 bits and the domain in bit 7.
      SetColumn(2, 0, 7, 1, 0);
      SetColumn(3, 0, 1, 1, 7);
      // Bytes 2 and 3 each split into two 4-bit fields: retry and repeat timer in byte 2, then
      // transmit and receive timer in byte 3. For example, Retry 3 and Rpt_timer 5 put 3 in the
      // low nibble and 5 in the high nibble of byte 2.
      SetColumn(4, 0, 4, 2, 0);
      SetColumn(5, 0, 4, 2, 4);
      SetColumn(6, 0, 4, 3, 0);
      SetColumn(7, 0, 4, 3, 4);
      // Byte 4 is the whole group number.
      SetColumn(8, 1, 0, 4, 0);
      // The row is registered as row 0, the table's only row, which GetMap and SetMap use.
      row = new DataMapRow(this);
      SetRow(0, row);
    }

    public override byte[] GetMap()
    {
      return row.Data;
    }

    /// <summary>
    /// Only the row receives the array, so the getters keep returning the values last assigned
    /// through the setters.
    /// </summary>
    public override void SetMap(byte[] arr)
    {
      row.SetMap(arr);
    }
  }
}
