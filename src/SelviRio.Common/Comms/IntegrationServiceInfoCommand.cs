/*
 * Command reporting the integration service's host, API ports, secure-mode flag, certificate state
 * and online state, plus one entry per base address.
 */
using System;
using System.Collections.Generic;
using VideoOS.Platform.Messaging;

namespace SelviRio.Common.Comms
{
    [Serializable]
    public class IntegrationServiceInfoCommand : Command
    {
        /// <summary>
        /// Starts as an empty list, so items can be added without a null check.
        /// </summary>
        public List<SelviRioInfo> SelviRioInfos { get; set; } = new List<SelviRioInfo>();

        public string Hostname { get; set; }
        public bool UseAPISecure { get; set; }
        public int APIPort { get; set; }
        public int APIPortSecure { get; set; }

        public CertificateStatus CertificateStatus { get; set; }

        public bool IsOnline { get; set; }

        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// State of a single base address.
    /// </summary>
    public class SelviRioInfo
    {
        public string BaseAddress { get; set; }
        public bool IsOnline { get; set; }
        public CertificateStatus CertificateStatus { get; set; }
    }
}
