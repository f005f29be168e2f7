/*
 * Adds to LoginService a fetch of the device certificate from the device/tsm/sslcert route,
 * buffered fully into memory before it is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Tallatix.Kodo.Core.Infrastructure.DTO;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Rest;

namespace Tallatix.Kodo.Core.Services.Remote
{
    public class PolicyService : LoginService
    {
        public PolicyService(string server, string clientId, string clientSecret) : base (server,clientId,clientSecret)
        {
        }

        /// <summary>
        /// Always returns a stream. It is empty when GetStream gives null; otherwise it is rewound
        /// to 0 so the caller reads from the start. The network stream is disposed once the copy
        /// ends.
        /// </summary>
        public MemoryStream GetCert()
        {
            Stream stream = GetStream("device/tsm/sslcert");
            MemoryStream ms = new MemoryStream();
            if (stream != null)
            {
                using (stream)
                    stream.CopyTo(ms);
                ms.Seek(0, SeekOrigin.Begin);
            }

            return ms;
        }
    }
}
