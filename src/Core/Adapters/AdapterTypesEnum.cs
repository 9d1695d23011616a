namespace Core.Adapters
{
    /// <summary>
    /// The kind of an adapter.
    /// </summary>
    public enum AdapterTypesEnum
    {
        Lon
    }
}
