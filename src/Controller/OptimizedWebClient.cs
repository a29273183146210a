using System;
using System.Net;

namespace DranoNia.AutoUpdate.Controller
{
    /// <summary>
    /// The WebClient of the setup download. Its requests are made as the feed request is, without
    /// keep-alive.
    /// </summary>
    public class OptimizedWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);

            if (request is HttpWebRequest)
                ((HttpWebRequest)request).KeepAlive = false;

            return request;
        }
    }
}
