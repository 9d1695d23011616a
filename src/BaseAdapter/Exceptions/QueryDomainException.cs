using System;

namespace BaseAdapter.Exceptions
{
    /// <summary>
    /// The adapter's domain table could not be read.
    /// </summary>
    public class QueryDomainException : Exception
    {
        public QueryDomainException(string portName)
            : base(portName)
        {
        }
    }
}
