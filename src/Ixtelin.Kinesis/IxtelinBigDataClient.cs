using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.Kinesis;
using Amazon.Kinesis.Model;
using Amazon.Runtime;

namespace Ixtelin.Kinesis
{
    /// <summary>
    /// Puts each event as one JSON record into the stream whose ARN the credential carries.
    /// The endpoint is the SDK's own choice, so AWS_ENDPOINT_URL can point it elsewhere.
    /// </summary>
    public class IxtelinBigDataClient : IIxtelinBigDataClient
    {
        private readonly IxtelinBigDataApps _app;
        private readonly IIxtelinBigDataCredentialProvider _provider;

        public IxtelinBigDataClient(IxtelinBigDataApps app, IIxtelinBigDataCredentialProvider provider)
        {
            _app = app;
            _provider = provider;
        }

        /// <summary>
        /// A failed fetch or put is written as one line to standard error and thrown on.
        /// </summary>
        public async Task SendDataAsync(string eventId, string sessionId, string uuid, string userToken, string appVersion,
            string deviceFingerprint, double timestamp, string eventType, string action, string label, int value,
            Dictionary<string, string> dimensions)
        {
            try
            {
                var credential = await _provider.GetCredentialAsync(string.IsNullOrEmpty(userToken), uuid, userToken,
                    CancellationToken.None);
                var arn = Arn.Parse(credential.Arn);
                var record = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    app = _app.ToString(), eventId, sessionId, uuid, appVersion, deviceFingerprint, timestamp,
                    eventType, action, label, value, dimensions, clientIp = credential.ClientIp
                });

                using var kinesis = new AmazonKinesisClient(
                    new SessionAWSCredentials(credential.AccessKeyId, credential.SecretAccessKey, credential.SessionToken),
                    RegionEndpoint.GetBySystemName(arn.Region));
                await kinesis.PutRecordAsync(new PutRecordRequest
                {
                    StreamName = arn.Resource.Substring(arn.Resource.IndexOf('/') + 1),
                    PartitionKey = deviceFingerprint,
                    Data = new MemoryStream(record)
                });
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("send failed: " + e.Message);
                throw;
            }
        }
    }
}
