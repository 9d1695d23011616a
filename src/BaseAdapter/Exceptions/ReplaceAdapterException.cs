using System;

namespace BaseAdapter.Exceptions
{
    /// <summary>
    /// Another adapter than the expected one answers on the port.
    /// </summary>
    public class ReplaceAdapterException : Exception
    {
        public ReplaceAdapterException(string portName)
            : base(portName)
        {
        }
    }
}
