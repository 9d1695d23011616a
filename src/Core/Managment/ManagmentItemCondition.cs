namespace Core.Managment
{
    /// <summary>
    /// The condition of a managed item (partition, group, area, device).
    /// </summary>
    public enum ManagmentItemCondition
    {
        Unknown,
        Norm,
        Armed,
        Alarm,
        Fault
    }
}
