using System.Threading;
using System.Threading.Tasks;

namespace Ixtelin.Kinesis
{
    /// <summary>
    /// Supplies the temporary credential that a big-data client sends with.
    /// </summary>
    public interface IIxtelinBigDataCredentialProvider
    {
        Task<KinesisCredential> GetCredentialAsync(bool noAuth, string uuid, string userToken,
          CancellationToken cancelToken);
    }
}
