/*
 * Fetches temporary stream credentials by sending a GET with the user token to the configured
 * domain's "/sts" endpoint, then builds a KinesisCredential from the reply. The response data must
 * hold "ip", "arn" and a "token" object with AccessKeyId, SecretAccessKey, SessionToken and
 * Expiration. Any exception while sending or reading is swallowed, and the completeness check
 * afterwards turns that into the incomplete-credential exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Ixtelin.Kinesis;
using System.Text.Json;
using IxtelinSequoia.CommonUtility;
using IxtelinSequoia.SequoiaEnvironmentManager;
using IxtelinSequoia.ILogger;

namespace Ixtelin.AxonRetentionReporter
{
   
    public class KinesisCredentialProvider:IIxtelinBigDataCredentialProvider
    {
        private string _apiPath;
        public KinesisCredentialProvider(string apiDomainPath)
        {
            _apiPath = apiDomainPath + "/sts";
        }

        public async Task<KinesisCredential> GetCredentialAsync(bool noAuth, string uuid, string userToken,
          CancellationToken cancelToken)
        {
            var dictHeader = new Dictionary<string, object>();

            var clientIp = string.Empty;
            var arn = string.Empty;

            JsonElement? accessToken = null;
            var accessKeyId = string.Empty;
            var secretAccessKey = string.Empty;
            var sessionToken = string.Empty;
            var expirationStr = string.Empty;
            var contentString = string.Empty;
            var isAppGWV2 = true;
            try
            {
                // The body is empty and no extra headers are added, so the user token is the only
                // caller-specific input to the request.
                var message = HttpUtility.CreateRequestMessage(HttpMethod.Get, _apiPath, contentString, isAppGWV2, dictHeader, userToken);

                using (var httpClient = HttpClientFactory.Create())
                {
                    var response = await httpClient.SendAsync(message, cancelToken);
                    var responseStr = await response.Content.ReadAsStringAsync(cancelToken);
                    var data = HttpUtility.GetResponseData(responseStr);

                    // Fields are read in this order, so a missing property stops reading there and
                    // leaves every later value empty.
                    clientIp = data.GetProperty("ip").ToString();
                    arn = data.GetProperty("arn").ToString();

                    accessToken = data.GetProperty("token");
                    if (accessToken == null)
                    {
                        throw new FormatException("Not found property Token from Data");
                    }

                    accessKeyId = accessToken.Value.GetProperty("AccessKeyId").ToString();
                    secretAccessKey = accessToken.Value.GetProperty("SecretAccessKey").ToString();
                    sessionToken = accessToken.Value.GetProperty("SessionToken").ToString();
                    expirationStr = accessToken.Value.GetProperty("Expiration").ToString();
                }
            }
            catch
            {
            }
            // If the try block failed before Expiration was read, expirationStr is still empty and
            // dTime stays MinValue, which forces the exception below.
            var dTime = DateTime.MinValue;
            if (!string.IsNullOrEmpty(expirationStr))
            {
                // DateTime.Parse uses the current culture, and an unparseable string throws here,
                // outside the catch.
                dTime = DateTime.Parse(expirationStr);
            }

            if (accessKeyId == null || secretAccessKey == null || sessionToken == null || dTime == DateTime.MinValue ||
                arn == null)
            {
                throw KinesisCredential.GetIncompleteException(accessKeyId, secretAccessKey, sessionToken, dTime, arn);
            }

            // ClientIp is set from the response's "ip" value alongside the credential fields.
            return new KinesisCredential(accessKeyId, secretAccessKey, sessionToken, dTime, arn) { ClientIp = clientIp };
        }
    }
}
