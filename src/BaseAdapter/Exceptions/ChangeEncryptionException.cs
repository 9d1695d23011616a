using System;

namespace BaseAdapter.Exceptions
{
    /// <summary>
    /// A device's or the adapter's encryption could not be switched.
    /// </summary>
    public class ChangeEncryptionException : Exception
    {
        public ChangeEncryptionException()
        {
        }

        public ChangeEncryptionException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// The message is format filled with args, e.g. the device address.
        /// </summary>
        public ChangeEncryptionException(string format, params object[] args)
            : base(string.Format(format, args))
        {
        }
    }
}
