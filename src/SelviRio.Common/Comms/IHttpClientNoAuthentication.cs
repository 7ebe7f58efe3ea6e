/*
 * Contract for unauthenticated HTTP checks: a basic health flag and a three-state certificate
 * result.
 */
using System.Threading.Tasks;

namespace SelviRio.Common.Comms
{
    public enum CertificateStatus
    {
        Valid,
        Invalid,
        Missing
    }

    public interface IHttpClientNoAuthentication
    {
        Task<bool> GetSimpleHealthStatus();

        Task<CertificateStatus> GetCertificateStatus();
    }
}
