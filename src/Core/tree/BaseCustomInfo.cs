namespace Core.tree
{
    /// <summary>
    /// What a configuration node describes: its key, its number and, for objects addressed by
    /// ID within their segment, that ID.
    /// </summary>
    public class BaseCustomInfo
    {
        public BaseCustomInfo(string key, int number, int? id = null)
        {
            Key = key;
            Number = number;
            ID = id;
        }

        public string Key { get; }

        public int Number { get; }

        public int? ID { get; }
    }
}
