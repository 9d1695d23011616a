namespace Telvanor.WraperOpenLDV
{
    /// <summary>
    /// A node of the lists of messages kept for waiting callers (responses and completion
    /// events). Allocated with <see cref="UnmanagedMemory.Alloc"/> and released with <see cref="UnmanagedMemory.free"/>.
    /// </summary>
    public unsafe struct msgListStruct
    {
        /// <summary>
        /// The next node or null; must stay the first field.
        /// </summary>
        public msgListStruct* next;

        public ldv.ExpAppBuffer msg;
    }
}
