namespace Engine.Sweepers
{
    /// <summary>
    /// The kinds of managed items, one sweeper each.
    /// </summary>
    public enum SweeperType
    {
        Partition,
        PartitionGroup,
        RelayGroup,
        Extinguisher,
        AccessArea,
        Device
    }
}
