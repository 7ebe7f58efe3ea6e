/*
 * Data shape for a zone record, with camel-case property names that can map onto JSON fields by
 * name. Properties whose structure is not modelled are typed as object and hold whatever the
 * deserializer produces for them.
 */
namespace SelviRio.Common.Comms
{
    public class Zone
    {
        public int id { get; set; }
        public bool populated { get; set; }
        public string name { get; set; }
        public string shortName { get; set; }
        public string description { get; set; }
        public object zoneTypes { get; set; }
        public object points { get; set; }
        public string color { get; set; }
        public int version { get; set; }
        public object createdDate { get; set; }
        public object map { get; set; }
        public object zoneBusinessStatus { get; set; }
        public object image { get; set; }
        public object passiveReaderLocation { get; set; }
        public object parent { get; set; }
        public object children { get; set; }
    }
}
