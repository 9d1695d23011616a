namespace Core
{
    /// <summary>
    /// Memory areas an adapter reads and writes. Two naming sets are in use; names of the same
    /// memory share one value.
    /// </summary>
    public enum AdapterMemoryOperations
    {
        MainIntROM = 1,
        MainIntRAM,
        MainExtROM,
        MainExtRAM,
        RFIntROM,
        RFIntRAM,
        RFExtROM,
        RFExtRAM,
        AdapterRAM,
        MainMCU,
        BINDING,

        ROM = MainIntROM,
        RAM = MainIntRAM,
        EXT_ROM = MainExtROM,
        EXT_RAM = MainExtRAM,
        RF_INT_ROM = RFIntROM,
        RF_INT_RAM = RFIntRAM,
        RF_EXT_ROM = RFExtROM,
        RF_EXT_RAM = RFExtRAM,
        SNVT_MEMORY = MainMCU
    }
}
