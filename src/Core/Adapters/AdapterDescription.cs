namespace Core.Adapters
{
    /// <summary>
    /// How an adapter is shown and reached.
    /// </summary>
    public class AdapterDescription
    {
        public string Name { get; set; }

        public string ConnectionString { get; set; }
    }
}
