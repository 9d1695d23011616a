using System;
using System.Collections.Generic;

namespace Core.SApi
{
    /// <summary>
    /// An integral command on its way to the controllers.
    /// </summary>
    public class ExecutingCommandContainer
    {
        /// <summary>
        /// The integral command; Guid.Empty when it is unknown.
        /// </summary>
        public Guid CommandGuid { get; set; }

        /// <summary>
        /// Identifies this run; its result comes back with the same token.
        /// </summary>
        public Guid CommandToken { get; set; }

        /// <summary>
        /// The configuration objects the command applies to.
        /// </summary>
        public IEnumerable<PairGuids> ObjectsFor { get; set; }
    }
}
