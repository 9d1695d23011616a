namespace Core.DeviceTypes
{
    /// <summary>
    /// Тип устройства: биты 0-4 байта идентификации.
    /// </summary>
    public enum DeviceType
    {
        BR = 1,
        BMSHI = 2,
        BOI = 3,
        IZV = 4,
        BOV = 5,
        LON = 22,
        MASK = 0x1F
    }
}
