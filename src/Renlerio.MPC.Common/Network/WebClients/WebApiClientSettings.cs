/*
 * Mutable settings with defaults: a consistency model, a concurrency limit of 10, a retry limit
 * and delay scale, the retry status codes, several service-down values and a client id. Nothing
 * here checks ranges or applies these values. The retry code list defaults to 429, 502, 503 and
 * 504.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Renlerio.MPC.Common.Integration.MSCrm.Configuration;

namespace Renlerio.MPC.Common.Network.WebClients
{
    public class WebApiClientSettings
    {
        public ConsistencyModel ConsistencyModel { get; set; }
        public int ConcurrencyLimit { get; set; } = 10;
        public int RetryLimit { get; set; } = 3;
        public double RetryDelayScale { get; set; } = 100;
        public ICollection<HttpStatusCode> RetryStatusCodes { get; set; } = new List<HttpStatusCode>
        {
            (HttpStatusCode)429,
            HttpStatusCode.BadGateway,
            HttpStatusCode.ServiceUnavailable,
            HttpStatusCode.GatewayTimeout
        };
        public double ServiceDownThreshold { get; set; } = 0.5;
        public TimeSpan ServiceDownSamplingWindow { get; set; } = TimeSpan.FromSeconds(30);
        public int ServiceDownThroughput { get; set; } = 10;
        public TimeSpan ServiceDownDuration { get; set; } = TimeSpan.FromSeconds(15);

        public string ClientId { get; set; } = "renlerio-crm-integration";
    }
}
