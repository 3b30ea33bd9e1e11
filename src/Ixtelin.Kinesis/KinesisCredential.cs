/*
 * Holds one set of temporary stream credentials, fixed at construction except ClientIp, and builds
 * the error that names which parts of such a set are absent.
 */
using System;
using System.Collections.Generic;

namespace Ixtelin.Kinesis
{
    /// <summary>
    /// Temporary keys for the stream named by Arn, valid until Expiration.
    /// </summary>
    public class KinesisCredential
    {
        public KinesisCredential(string accessKeyId, string secretAccessKey, string sessionToken, DateTime expiration, string arn)
        {
            AccessKeyId = accessKeyId;
            SecretAccessKey = secretAccessKey;
            SessionToken = sessionToken;
            Expiration = expiration;
            Arn = arn;
        }

        public string AccessKeyId { get; }
        public string SecretAccessKey { get; }
        public string SessionToken { get; }
        public DateTime Expiration { get; }
        public string Arn { get; }
        /// <summary>
        /// This is the only settable member and it starts empty, so a credential can be built first
        /// and given its client address afterwards. The client copies it into each record's
        /// clientIp field.
        /// </summary>
        public string ClientIp { get; set; } = string.Empty;

        /// <summary>
        /// Names every part that is empty or missing; MinValue counts as no expiration.
        /// </summary>
        public static Exception GetIncompleteException(string? accessKeyId, string? secretAccessKey, string? sessionToken, DateTime expiration, string? arn)
        {
            // The parts are checked in a fixed order and every absent one is listed. For example,
            // an empty arn and an expiration of MinValue give "Incomplete credential, missing:
            // Expiration, Arn". If nothing is absent, the message ends right after the colon. The
            // exception is returned, not thrown, so the caller must throw it.
            var missing = new List<string>();
            if (string.IsNullOrEmpty(accessKeyId)) missing.Add("AccessKeyId");
            if (string.IsNullOrEmpty(secretAccessKey)) missing.Add("SecretAccessKey");
            if (string.IsNullOrEmpty(sessionToken)) missing.Add("SessionToken");
            if (expiration == DateTime.MinValue) missing.Add("Expiration");
            if (string.IsNullOrEmpty(arn)) missing.Add("Arn");
            return new InvalidOperationException("Incomplete credential, missing: " + string.Join(", ", missing));
        }
    }
}
