using System;

namespace BaseAdapter.Exceptions
{
    /// <summary>
    /// The adapter or its channel could not be opened.
    /// </summary>
    public class OpenAdapterException : Exception
    {
        public OpenAdapterException(string portName)
            : base(portName)
        {
        }
    }
}
