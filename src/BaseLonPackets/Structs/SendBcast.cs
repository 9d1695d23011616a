/*
 * Single-row, five-byte address-table entry built on DataMapTable. Each property keeps its own
 * field and writes the value into the matching column of the one DataMapRow. GetMap and SetMap
 * hand out or load that row's bytes.
 */
using Core.Programmers;

namespace BaseLonPackets.Structs
{
  public class SendBcast: DataMapTable
  {
    private const int rowSize = 5;
    private const int tableOffset = 0;
    private const int rows = 1;
    private byte type;
    private byte backlog;
    private byte rsvd0;
    private byte domain;
    private byte retry;
    private byte rpt_timer;
    private byte tx_timer;
    private byte rsvd1;
    private byte subnet;
    private readonly DataMapRow row;

    /// <summary>
    /// Every setter caches the value and pushes it into column 0-8 through row. Getters return only
    /// the cached field.
    /// </summary>
    public byte Type
    {
      get { return type; }
      set
      {
        type = value;
        row.GetItem(0).SetValue(type);
      }
    }

    public byte Backlog
    {
      get { return backlog; }
      set
      {
        backlog = value;
        row.GetItem(1).SetValue(backlog);
      }
    }

    public byte Rsvd0
    {
      get { return rsvd0; }
      set
      {
        rsvd0 = value;
        row.GetItem(2).SetValue(rsvd0);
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

    public byte Rsvd1
    {
      get { return rsvd1; }
      set
      {
        rsvd1 = value;
        row.GetItem(7).SetValue(rsvd1);
      }
    }

    public byte Subnet
    {
      get { return subnet; }
      set
      {
        subnet = value;
        row.GetItem(8).SetValue(subnet);
      }
    }

    public SendBcast() : base(DataMapType.AddressTableEntry, rowSize, tableOffset, rows)
    {
      // Column indexes 0-8 must stay in step with the GetItem indexes the properties use. The
      // fourth argument runs 0 to 4 across the five row bytes. Within positions 1-3 the third
      // arguments sum to 8 (6+1+1, 4+4, 4+4), while the last argument steps 0, 6, 7 and 0, 4.
      SetColumn(0, 1, 0, 0, 0);
      SetColumn(1, 0, 6, 1, 0);
      SetColumn(2, 0, 1, 1, 6);
      SetColumn(3, 0, 1, 1, 7);
      SetColumn(4, 0, 4, 2, 0);
      SetColumn(5, 0, 4, 2, 4);
      SetColumn(6, 0, 4, 3, 0);
      SetColumn(7, 0, 4, 3, 4);
      SetColumn(8, 1, 0, 4, 0);
      // The row is built after all columns are set and registered as row 0, and every setter
      // writes through it.
      row = new DataMapRow(this);
      SetRow(0, row);
    }

    public override byte[] GetMap()
    {
      return row.Data;
    }

    /// <summary>
    /// SetMap loads bytes into the row only. The cached fields are not refreshed, so getters keep
    /// returning earlier values.
    /// </summary>
    public override void SetMap(byte[] arr)
    {
      row.SetMap(arr);
    }
  }
}
