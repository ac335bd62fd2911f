// Stand-in for the maker's SDK (Torritix.TechHub.Sdk), which no registry serves: the exception
// that src/AdlWrapper.cs throws.
using System;

namespace Torritix.TechHub.Sdk.Exceptions
{
    public class DtpException : Exception
    {
        public DtpException(string message) : base(message)
        {
        }
    }
}
