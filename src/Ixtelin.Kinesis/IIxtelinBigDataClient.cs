/*
 * Declares the single call for sending an event, leaving credential fetching and stream choice to
 * the implementation.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixtelin.Kinesis
{
    /// <summary>
    /// Sends one event to the big-data stream.
    /// </summary>
    public interface IIxtelinBigDataClient
    {
        /// <summary>
        /// In the shown implementation, a null or empty userToken fetches the credential with
        /// noAuth set, and deviceFingerprint becomes the record's partition key.
        /// </summary>
        Task SendDataAsync(string eventId, string sessionId, string uuid, string userToken, string appVersion,
            string deviceFingerprint, double timestamp, string eventType, string action, string label, int value,
            Dictionary<string, string> dimensions);
    }
}
