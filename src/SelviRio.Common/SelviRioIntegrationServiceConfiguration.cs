/*
 * Holds the service's settings: the web API's ports, whether the secure port is used and its
 * certificate subject, and how to reach and log in to the VMS. The localized attributes give each
 * property its label, group and help text in a property grid by resource key.
 * ServiceConfigurationManager stores it with XmlSerializer, so each setting is a public read-write
 * property whose initializer gives its default.
 */
using System;

namespace SelviRio.Common
{
    /// <summary>
    /// The service's settings as stored in SelviRioServiceConfiguration.xml and edited in the
    /// tray's settings grid.
    /// </summary>
    [Serializable]
    public class SelviRioIntegrationServiceConfiguration : ICloneable
    {
        [LocalizedDisplayName("DisplayNameServiceAPIPort"), LocalizedCategory("CategoryNameAPISettings"), LocalizedDescription("DescriptionServiceAPIPort")]
        public int APIPort { get; set; } = 8080;

        /// <summary>
        /// With no initializer, the secure port starts at 0 until it is set.
        /// </summary>
        [LocalizedDisplayName("DisplayNameServiceAPISecurePort"), LocalizedCategory("CategoryNameAPISettings"), LocalizedDescription("DescriptionServiceAPISecurePort")]
        public int APIPortSecure { get; set; }

        [LocalizedDisplayName("DisplayNameUseSecureAPI"), LocalizedCategory("CategoryNameAPISettings"), LocalizedDescription("DescriptionUseSecureAPI")]
        public bool UseAPISecure { get; set; }

        [LocalizedDisplayName("DisplayNameCertificateSubject"), LocalizedCategory("CategoryNameAPISettings"), LocalizedDescription("DescriptionCertificateSubject")]
        public string CertificateSubject { get; set; } = string.Empty;

        [LocalizedDisplayName("DisplayNameVMSIP"), LocalizedCategory("CategoryNameVMSSettings"), LocalizedDescription("DescriptionVMSIP")]
        public string VMSIP { get; set; } = "localhost";

        [LocalizedDisplayName("DisplayNameVMSPort"), LocalizedCategory("CategoryNameVMSSettings"), LocalizedDescription("DescriptionVMSPort")]
        public int VMSPort { get; set; } = 80;

        [LocalizedDisplayName("DisplayNameVMSSecureLogin"), LocalizedCategory("CategoryNameVMSSettings"), LocalizedDescription("DescriptionVMSSecureLogin")]
        public bool VMSSecureLogin { get; set; }

        /// <summary>
        /// Windows authentication is the default login method.
        /// </summary>
        [LocalizedDisplayName("DisplayNameAuthenticationMethod"), LocalizedCategory("CategoryNameVMSSettings"), LocalizedDescription("DescriptionAuthenticationMethod")]
        public VMSAuthenticationMethod AuthenticationMethodProperty { get; set; } = VMSAuthenticationMethod.WindowsAuthentication;

        [LocalizedDisplayName("DisplayNameVMSBasicUsername"), LocalizedCategory("CategoryNameVMSSettings"), LocalizedDescription("DescriptionVMSBasicUsername")]
        public string VMSBasicUsername { get; set; } = string.Empty;

        /// <summary>
        /// Held as plain text in memory; ServiceConfigurationManager encrypts it only in the stored
        /// file.
        /// </summary>
        [LocalizedDisplayName("DisplayNameVMSBasicPassword"), LocalizedCategory("CategoryNameVMSSettings"), LocalizedDescription("DescriptionVMSBasicPassword")]
        public string VMSBasicPassword { get; set; } = string.Empty;

        public object Clone()
        {
            // A shallow copy is enough for an independent object, as every property is a value
            // type or an immutable string.
            return MemberwiseClone();
        }
    }
}
