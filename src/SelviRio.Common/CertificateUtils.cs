using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using SelviRio.Common.Comms;

namespace SelviRio.Common
{
    public static class CertificateUtils
    {
        /// <summary>
        /// The certificates of the local machine's personal store whose subject's common name is
        /// the given one.
        /// </summary>
        public static List<X509Certificate2> FindCertificates(string subjectName)
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Cast<X509Certificate2>().Where(c => c.GetNameInfo(X509NameType.SimpleName, false) == subjectName).ToList();
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Missing when no certificate names it, Valid when one is within its validity period,
        /// else Invalid.
        /// </summary>
        public static CertificateStatus GetCertificateStatusByAppName(string name)
        {
            var certificates = FindCertificates(name);
            if (certificates.Count == 0)
                return CertificateStatus.Missing;
            return certificates.Any(c => c.NotBefore <= DateTime.Now && DateTime.Now <= c.NotAfter) ? CertificateStatus.Valid : CertificateStatus.Invalid;
        }
    }
}
