namespace Core
{
    /// <summary>
    /// A device known by a unique id, such as a segment's controller.
    /// </summary>
    public interface IUniqueDevice
    {
        string GetUID();
    }
}
