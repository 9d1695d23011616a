namespace Core.tree
{
    /// <summary>
    /// A segment controller's info; the controller is known to agents by its UID.
    /// </summary>
    public class ControllerInfo : BaseCustomInfo, IUniqueDevice
    {
        private readonly string uid;

        public ControllerInfo(string key, int number, string uid) : base(key, number)
        {
            this.uid = uid;
        }

        public string GetUID()
        {
            return uid;
        }
    }
}
