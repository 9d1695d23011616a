using System;

namespace BaseAdapter.Exceptions
{
    /// <summary>
    /// A read from the adapter or a device gave no usable answer.
    /// </summary>
    public class ReadAdapterException : Exception
    {
        public ReadAdapterException()
        {
        }
    }
}
