namespace Core.Managment
{
    /// <summary>
    /// The last event of a managed item.
    /// </summary>
    public enum ManagmentItemEvent
    {
        None,
        Armed,
        Disarmed,
        Alarm,
        Restored
    }
}
