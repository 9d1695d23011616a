namespace Core.DeviceTypes
{
    /// <summary>
    /// Подтип устройства внутри своего типа: биты 5-7 байта идентификации.
    /// </summary>
    public enum DeviceSubtype
    {
        // LON
        DT_RROP = 1,
        DT_BSL = 2,
        DT_BSHS = 3,
        DT_BOV_VBD = 4,

        // BR
        DT_BR = 0,
        DT_BR3 = 1,
        DT_BR_KSH = 2,

        // BMSHI
        DT_BMSHI_BVI = 0,
        DT_BU = 1,
        DT_BU_RTPA = 2,
        DT_BUPA = 3,
        DT_BUPA_RTPA = 4,

        // BOI
        DT_BOI_PU = 0,
        DT_WEB = 1,

        // IZV
        DT_IZV_RS = 0,
        DT_IZV_READER = 1,

        MASK = 0x07
    }
}
