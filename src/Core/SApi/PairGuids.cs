using System;

namespace Core.SApi
{
    /// <summary>
    /// A command's target object. The pair's second Guid is not used by the commands here.
    /// </summary>
    public class PairGuids
    {
        public PairGuids(Guid guid)
        {
            First = guid;
        }

        public Guid First { get; }
    }
}
