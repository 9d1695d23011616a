namespace Core.Programmers
{
    /// <summary>
    /// The kind of a bit-field map.
    /// </summary>
    public enum DataMapType
    {
        AddressTableEntry = 12
    }
}
