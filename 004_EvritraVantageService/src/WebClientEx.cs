/*
 * WebClient whose every request asks for bytes from the given offset to the end; for example, 4096
 * gives "bytes=4096-".
 */
using System;
using System.Net;

namespace Evritra.VantageService
{
    public class WebClientEx : WebClient
    {
        private readonly long _from;

        public WebClientEx(long from = 0)
        {
            _from = from;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = (HttpWebRequest) base.GetWebRequest(address);
            request.AddRange("bytes", _from);
            return request;
        }
    }
}
