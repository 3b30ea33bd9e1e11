/*
 * Runs the built AxonRetentionReporter.dll in a child dotnet process and checks its standard
 * output, the registry key file it leaves behind, and the records it put into Kinesis.
 * STUB_REGISTRY_DIR points the child at a per-test temp folder, and AWS_ENDPOINT_URL points it at
 * a Kinesis endpoint. The STS and Kinesis services at the two fixed local ports must be running
 * before the tests start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.Kinesis;
using Amazon.Kinesis.Model;
using Amazon.Runtime;
using Xunit;

namespace Ixtelin.AxonRetentionReporter.Tests
{
    /// <summary>
    /// Runs the built program as the installer does, against the stand-ins that stubs/start runs.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string StsDomain = "http://127.0.0.1:5080";
        private const string KinesisEndpoint = "http://127.0.0.1:4567";
        /// <summary>
        /// xUnit builds a new instance for each test method, so each test gets its own empty
        /// registry root, and Dispose deletes that root.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Only the child process sees this value, so a test can point the child at a dead
        /// endpoint. ReadRecords always uses the constant.
        /// </summary>
        private string _kinesisEndpoint = KinesisEndpoint;

        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// This path follows the stub's layout of &lt;root&gt;/&lt;hive&gt;/&lt;key path&gt;.json.
        /// It is the file the child reads and writes for CurrentUser\Software\Ixtelin\GalsaRio.
        /// </summary>
        private string KeyFile => Path.Combine(_root, "CurrentUser", "Software", "Ixtelin", "GalsaRio.json");

        /// <summary>
        /// The file is reread on every access, so the test sees what the last child run wrote. The
        /// value is seeded as the string "0" and is later checked as the number 1.
        /// </summary>
        private JsonElement ReportStatus => JsonDocument.Parse(File.ReadAllText(KeyFile)).RootElement.GetProperty("ReportStatus");

        private void SeedKey(object values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(KeyFile)!);
            File.WriteAllText(KeyFile, JsonSerializer.Serialize(values));
        }

        private string Run(params string[] args) => RunFrom(AppContext.BaseDirectory, args);

        private string RunFrom(string folder, params string[] args)
        {
            // Only standard output is captured, so anything the child writes to standard error is
            // not part of the returned text.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(folder, "AxonRetentionReporter.dll"));
            args.ToList().ForEach(start.ArgumentList.Add);
            start.Environment["STUB_REGISTRY_DIR"] = _root;
            start.Environment["AWS_ENDPOINT_URL"] = _kinesisEndpoint;
            using var process = Process.Start(start)!;
            // Output is read to the end before WaitForExit, so a child that fills the pipe buffer
            // cannot block waiting for a reader.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        private static async Task<List<JsonElement>> ReadRecords(string uuid)
        {
            // A noAuth credential is fetched only to learn the stream name from its ARN. For a
            // resource "stream/events", Split('/')[1] gives "events".
            var credential = await new KinesisCredentialProvider(StsDomain).GetCredentialAsync(true, uuid, "", CancellationToken.None);
            var stream = Arn.Parse(credential.Arn).Resource.Split('/')[1];
            // This client uses fixed keys and the constant endpoint rather than the credential's
            // keys. AuthenticationRegion supplies the signing region that the ServiceURL does not
            // give.
            using var kinesis = new AmazonKinesisClient(new BasicAWSCredentials("test", "test"),
                new AmazonKinesisConfig { ServiceURL = KinesisEndpoint, AuthenticationRegion = "us-east-1" });
            // Only the first shard is read, so the checks depend on the records landing there.
            var shard = (await kinesis.ListShardsAsync(new ListShardsRequest { StreamName = stream })).Shards[0].ShardId;
            // TRIM_HORIZON starts at the oldest record the stream still holds.
            var iterator = (await kinesis.GetShardIteratorAsync(new GetShardIteratorRequest
            {
                StreamName = stream, ShardId = shard, ShardIteratorType = ShardIteratorType.TRIM_HORIZON
            })).ShardIterator;
            var found = new List<JsonElement>();
            while (true)
            {
                var page = await kinesis.GetRecordsAsync(new GetRecordsRequest { ShardIterator = iterator });
                // The first page with null or no records ends the read.
                if (page.Records is not { Count: > 0 })
                {
                    return found;
                }
                // The stream is shared by every run, so records are kept only when their uuid
                // matches this test's fresh Guid.
                found.AddRange(page.Records.Select(r => JsonSerializer.Deserialize<JsonElement>(r.Data.ToArray()))
                    .Where(r => r.GetProperty("uuid").GetString() == uuid));
                iterator = page.NextShardIterator;
            }
        }

        [Fact]
        public async Task UpgradeSendsOneRetentionRecordAndSetsTheFlag()
        {
            var uuid = Guid.NewGuid().ToString();
            SeedKey(new { ReportStatus = "0", CurrentVersion = "2.1.0", OldVersion = "2.0.5", UUID = uuid });

            // Nothing listens on port 1, so the put fails. The run must then leave ReportStatus at
            // "0", which shows the flag is set only after a successful send.
            _kinesisEndpoint = "http://127.0.0.1:1";
            Assert.DoesNotContain("done", Run("-upgrade"));
            Assert.Equal("0", ReportStatus.ToString());
            _kinesisEndpoint = KinesisEndpoint;

            Assert.EndsWith("done", Run("-upgrade").Trim());
            Assert.Equal(1, ReportStatus.GetInt32());
            // The third run sees the flag and does not send, so together with the failed first
            // run, exactly one record must exist.
            Assert.DoesNotContain("begin to send", Run("-upgrade"));

            var record = Assert.Single(await ReadRecords(uuid));
            Assert.Equal("Upgrade", record.GetProperty("action").GetString());
            Assert.Equal("Retention", record.GetProperty("eventType").GetString());
            Assert.Equal("2.1.0", record.GetProperty("appVersion").GetString());
            Assert.Equal("2.0.5", record.GetProperty("dimensions").GetProperty("InstalledVersion").GetString());
            // 64 lowercase hex characters match the SHA-256 device fingerprint.
            Assert.Matches("^[0-9a-f]{64}$", record.GetProperty("deviceFingerprint").GetString());
            // The client IP comes from the credential, which the local STS gives as the caller's
            // address.
            Assert.Equal("127.0.0.1", record.GetProperty("clientIp").GetString());
        }

        [Fact]
        public void ArgumentsChooseTheAction()
        {
            // With no arguments the program prints nothing, and an unknown flag prints "invalid
            // params". When both flags are given, install is the action taken.
            Assert.Equal("", Run());
            Assert.Equal("invalid params", Run("-repair").Trim());
            Assert.StartsWith("Action:Install", Run("-install", "-upgrade"));
        }

        [Fact]
        public void SetupErrorsStopBeforeSending()
        {
            // No key file has been seeded yet, so the registry key is missing.
            Assert.Contains("no register item", Run("-install"));

            // An empty CurrentVersion is reported the same way as a missing one.
            SeedKey(new { ReportStatus = "0", CurrentVersion = "" });
            Assert.Contains("no CurrentVersion", Run("-install"));

            // The build output is copied without appsettings.json into a fresh folder, and the
            // program is run from there.
            var bare = Directory.CreateDirectory(Path.Combine(_root, "app")).FullName;
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => Path.GetFileName(f) != "appsettings.json"))
            {
                File.Copy(file, Path.Combine(bare, Path.GetFileName(file)));
            }
            Assert.Contains("appsetting is not in correct status", RunFrom(bare, "-install"));
        }

        [Fact]
        public async Task CredentialProviderNeedsTheStsService()
        {
            // A credential is issued even with noAuth and an empty uuid and token. Its expiration
            // is compared against local time.
            var credential = await new KinesisCredentialProvider(StsDomain).GetCredentialAsync(true, "", "", CancellationToken.None);
            Assert.Equal("127.0.0.1", credential.ClientIp);
            Assert.True(credential.Expiration > DateTime.Now);

            // An STS that cannot be reached must end in an InvalidOperationException whose message
            // names AccessKeyId as missing.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                new KinesisCredentialProvider("http://127.0.0.1:1").GetCredentialAsync(true, "", "", CancellationToken.None));
            Assert.Contains("AccessKeyId", error.Message);
        }
    }
}
