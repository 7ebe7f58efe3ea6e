using System;
using System.Collections.Generic;
using SelviRio.Common.Comms;

namespace SelviRio.Service.Domain
{
    /// <summary>
    /// A queued SelviRio event with the VMS events it is to be sent as.
    /// </summary>
    internal class EventDto
    {
        public string SelviRioIP { get; set; }
        public EventDataDto EventData { get; set; }
        public List<XProtectEvent> XProtectEvents { get; set; }
        public bool IsTest { get; set; }
        public bool FailedSendingLogged { get; set; }
        public bool EnquedAtLeastTwice { get; set; }
        public DateTime? EventDateTime { get; set; }
    }
}
