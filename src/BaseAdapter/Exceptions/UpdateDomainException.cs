using System;

namespace BaseAdapter.Exceptions
{
    /// <summary>
    /// The adapter's domain could not be brought in line with the target address.
    /// </summary>
    public class UpdateDomainException : Exception
    {
        public UpdateDomainException()
        {
        }
    }
}
