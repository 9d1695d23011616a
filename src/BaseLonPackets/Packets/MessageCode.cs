/*
 * Maps application and network management message names to numeric codes.
 */
namespace BaseLonPackets.Packets
{
    public enum MessageCode
    {
        // Application messages:
        FindKSG = 0x3,
        SetBigBuffer = 0x4,
        /// <summary>
        /// Codes skip numbers, so casting an arbitrary integer can yield a value with no name here.
        /// </summary>
        Reset = 0x08,
        Read = 0x09,
        Write = 0x0A,
        Wink = 0x0D,
        MemSet = 0x2E,

        // Network management messages:
        NM_query_status = 81,
        NM_clear_status = 83,
        NM_query_id = 97,
        NM_respond_to_query_id = 98,
        NM_update_domain = 99,
        NM_leave_domain = 100,
        NM_update_address = 102,
        NM_query_nv_cnfg = 104,
        NM_query_domain = 106,
        NM_update_nv_cnfg = 107,
        NM_set_node_mode = 108,
        NM_query_cnfg = 109,
        NM_write_memory = 110,
        NM_checksum_recalc_request = 111,
        NM_wink = 112,
        NM_query_si = 114,
        NM_nv_fetch = 115,
        NM_service_pin = 127,

    }
}
