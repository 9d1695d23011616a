namespace Core.Events
{
    /// <summary>
    /// The kind of a segment's initial state. No initial state is delivered here, so it has no
    /// kinds yet.
    /// </summary>
    public enum InitialStateEventType
    {
    }
}
