/*
 * A WebClient whose requests allow up to 999 connections per service point and, when Timeout is
 * set, use it as the request timeout in milliseconds.
 */
using System;
using System.Net;

namespace Scheduler.Model
{
    public class WebClientWithTimeouts : WebClient
    {
        public TimeSpan? Timeout { get; set; }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(uri);
            request.ServicePoint.ConnectionLimit = 999;
            if (this.Timeout.HasValue)
            {
                request.Timeout = (int)this.Timeout.Value.TotalMilliseconds;
            }
            return request;
        }
    }
}
