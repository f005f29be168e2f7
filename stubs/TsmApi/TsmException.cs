// Stand-in for Tallatix.TsmApi.Net.TsmException of the storage manager's client API.
using System;

namespace Tallatix.TsmApi.Net
{
    public class TsmException : Exception
    {
        public TsmException(string message) : base(message)
        {
        }
    }
}
