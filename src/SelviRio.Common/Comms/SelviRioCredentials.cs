/*
 * An item's Aero address and login; username and password start as empty strings.
 */
using System;

namespace SelviRio.Common.Comms
{
    public class SelviRioCredentials
    {
        public Guid ItemId { get; set; }
        public string AeroIp { get; set; }
        public string AeroUsername { get; set; } = string.Empty;
        public string AeroPassword { get; set; } = string.Empty;
    }
}
