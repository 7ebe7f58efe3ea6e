// Stand-in for the VMS and its MIP SDK: the VMS is one XML file named by the environment
// variable VIDEOOS_VMS_FILE; what is sent to it is appended to sent-messages.jsonl beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;

namespace VideoOS.Platform
{
    public enum EnvironmentType { SmartClient, Service, Administration, Standalone }

    public enum FolderType { No }

    public enum IconIndex { Settings, Error, Stop, SaveIncident, SetupTabview, Exclamation, Restart, ExportPreview, Refresh, Folder }

    public static class Kind
    {
        public static readonly Guid Camera = new Guid("5135ba21-f1dc-4321-806a-6ce2017343c0");
        public static readonly Guid TriggerEvent = new Guid("0fcb1955-0e80-4fd4-a78a-9a2ff8ed2b1d");
    }

    public class ServerId
    {
        public string ServerHostname { get; set; }
        public int Serverport { get; set; }
        public string ServerType { get; set; }
        public string ServerScheme { get; set; }
    }

    public class FQID
    {
        public Guid ObjectId { get; set; }
        public Guid Kind { get; set; }
        public FolderType FolderType { get; set; }
        public ServerId ServerId { get; set; }
    }

    public class Item
    {
        public string Name { get; set; }
        public FQID FQID { get; set; }
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }

    public static class MessageId
    {
        public static class Control
        {
            public const string TriggerCommand = "Control.TriggerCommand";
        }
    }

    public class Message
    {
        public Message(string messageId) { MessageId = messageId; }
        public Message(string messageId, object data) : this(messageId) { Data = data; }
        public string MessageId { get; }
        public object Data { get; set; }
        public FQID RelatedFQID { get; set; }
    }

    public class EnvironmentManager
    {
        public static EnvironmentManager Instance { get; } = new EnvironmentManager();
        /// <summary>
        /// Fixed at Standalone here; the MIP SDK reports the environment it was initialised for.
        /// </summary>
        public EnvironmentType EnvironmentType => EnvironmentType.Standalone;
        public bool ApplicationLoggedOn { get; internal set; }
        public FQID MasterSite { get; internal set; }
        public bool EnableConfigurationChangedService { get; set; }

        public void SendMessage(Message message) => Vms.Record(message, null);
        public void SendMessage(Message message, FQID destination) => Vms.Record(message, destination);
        public void PostMessage(Message message, FQID destination) => Vms.Record(message, destination);
    }

    /// <summary>
    /// Reads the VMS file once and again after RefreshConfiguration, as the real configuration
    /// cache does.
    /// </summary>
    public class Configuration
    {
        public static Configuration Instance { get; } = new Configuration();
        private XmlDocument document;

        /// <summary>
        /// parent is ignored here, so every item of the plugin and kind is returned, not only those
        /// under parent.
        /// </summary>
        public List<Item> GetItemConfigurations(Guid pluginId, Item parent, Guid kind)
        {
            return Items().Where(e => e.GetAttribute("plugin") == pluginId.ToString() && KindOf(e) == kind).Select(ToItem).ToList();
        }

        public Item GetItem(Guid id, Guid kind)
        {
            var element = Items().FirstOrDefault(e => Guid.Parse(e.GetAttribute("id")) == id && KindOf(e) == kind);
            return element == null ? null : ToItem(element);
        }

        public XmlNode GetOptionsConfiguration(Guid id, bool serverSpecific)
        {
            return Document()?.SelectNodes("/vms/option").Cast<XmlElement>().FirstOrDefault(e => Guid.Parse(e.GetAttribute("id")) == id);
        }

        /// <summary>
        /// Drops the whole cached file whatever kind is given; the next read loads everything
        /// again.
        /// </summary>
        public void RefreshConfiguration(Guid kind) => document = null;

        private XmlDocument Document()
        {
            if (document == null && File.Exists(Vms.FilePath))
            {
                var loaded = new XmlDocument();
                loaded.Load(Vms.FilePath);
                document = loaded;
            }
            return document;
        }

        private IEnumerable<XmlElement> Items() => Document()?.SelectNodes("/vms/item").Cast<XmlElement>() ?? Enumerable.Empty<XmlElement>();

        /// <summary>A kind is written as a GUID or as the name of a Kind field (Camera, TriggerEvent).</summary>
        private static Guid KindOf(XmlElement e)
        {
            var kind = e.GetAttribute("kind");
            return Guid.TryParse(kind, out var id) ? id : (Guid)typeof(Kind).GetField(kind).GetValue(null);
        }

        private static Item ToItem(XmlElement e)
        {
            var item = new Item
            {
                Name = e.GetAttribute("name"),
                FQID = new FQID { ObjectId = Guid.Parse(e.GetAttribute("id")), Kind = KindOf(e), FolderType = FolderType.No, ServerId = EnvironmentManager.Instance.MasterSite?.ServerId }
            };
            foreach (XmlElement property in e.SelectNodes("property"))
                item.Properties[property.GetAttribute("key")] = property.InnerText;
            return item;
        }
    }

    internal static class Vms
    {
        private static readonly object sync = new object();
        internal static string FilePath => System.Environment.GetEnvironmentVariable("VIDEOOS_VMS_FILE") ?? "vms.xml";
        internal static string Folder => Path.GetDirectoryName(Path.GetFullPath(FilePath));

        /// <summary>Appends one JSON line per message sent to the VMS, so a run's result can be read.</summary>
        internal static void Record(Message message, FQID destination)
        {
            var line = JsonConvert.SerializeObject(new { Time = DateTime.UtcNow, message.MessageId, Destination = destination, message.RelatedFQID, message.Data });
            lock (sync)
                File.AppendAllText(Path.Combine(Folder, "sent-messages.jsonl"), line + "\n");
        }
    }
}
