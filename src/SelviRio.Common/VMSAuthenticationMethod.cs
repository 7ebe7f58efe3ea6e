/*
 * Login methods for the video management system; each member's display text comes from a localized
 * resource key through a string type converter.
 */
using System.ComponentModel;

namespace SelviRio.Common
{
    [TypeConverter(typeof(EnumToStringTypeConverter))]
    public enum VMSAuthenticationMethod
    {
        [LocalizedDisplayName("VMSAuthenticationMethod_WindowsAuthetication_DisplayName")] WindowsAuthentication,
        [LocalizedDisplayName("VMSAuthenticationMethod_XProtectBasicUser_DisplayName")] XProtectBasicUser,
    }
}
