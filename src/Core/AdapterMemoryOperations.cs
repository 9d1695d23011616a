namespace Core
{
    /// <summary>
    /// Memory areas an adapter reads and writes. Three naming sets are in use; names of the same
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
        SNVT_MEMORY = MainMCU,

        /// <summary>
        /// A record of the segment controller's node table, read from its RAM.
        /// </summary>
        NodeTableRecord = MainIntRAM,

        /// <summary>
        /// The first byte of that table: the controller's identity byte.
        /// </summary>
        ControllerIdentity = MainIntRAM
    }
}
