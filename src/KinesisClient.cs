/*
 * Sends one retention event to a big-data stream through an IxtelinBigDataClient whose credentials
 * come from KinesisCredentialProvider. Each instance fixes its event and session ids at
 * construction, so every send from the same instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixtelin.Kinesis;
using Amazon.Kinesis.Model;

namespace Ixtelin.AxonRetentionReporter
{
    internal class KinesisClient
    {
        private readonly IIxtelinBigDataClient _client;
        private readonly string _sessionId;
        private readonly string _eventId;
        public KinesisClient(string apiDomainPath)
        {
            // Format "N" gives 32 hex digits with no hyphens, and both ids are drawn fresh for
            // each instance.
            _sessionId = Guid.NewGuid().ToString("N");
            _eventId = Guid.NewGuid().ToString("N");
            _client = new IxtelinBigDataClient(IxtelinBigDataApps.App, new KinesisCredentialProvider(apiDomainPath));
        }

        public async Task SendDataAsync(string action, string appVersion, string deviceFingerprint, double unixTimestamp, Dictionary<string,string> dimensions, string uuid)
        {
            var eventType = "Retention";
            // The event type is always "Retention", the remaining positional arguments get empty
            // strings and zero, and uuid may arrive as null.
            await _client.SendDataAsync(_eventId, _sessionId, uuid, "", appVersion, deviceFingerprint,
                unixTimestamp, eventType, action, "", 0, dimensions);
        }

        public void Release()
        {
        }
    }
}
