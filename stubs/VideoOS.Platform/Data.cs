// Stand-in for the VMS's event data types (VideoOS.Platform.Data): plain containers.
using System;
using System.Collections.Generic;

namespace VideoOS.Platform.Data
{
    public class EventSource
    {
        public FQID FQID { get; set; }
        public string Name { get; set; }
    }

    public class EventHeader
    {
        public Guid ID { get; set; }
        public string Class { get; set; }
        public string Type { get; set; }
        public DateTime Timestamp { get; set; }
        public string Message { get; set; }
        public string Name { get; set; }
        public EventSource Source { get; set; }
        public string CustomTag { get; set; }
    }

    public class Vendor
    {
        public string Name { get; set; }
        public string CustomData { get; set; }
    }

    public class Reference
    {
        public FQID FQID { get; set; }
    }

    public class ReferenceList : List<Reference>
    {
    }

    public class AnalyticsEvent
    {
        public EventHeader EventHeader { get; set; }
        public string Description { get; set; }
        public Vendor Vendor { get; set; }
        public ReferenceList ReferenceList { get; set; }
    }
}
