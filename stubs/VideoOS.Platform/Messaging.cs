// Stand-in for the VMS's message communication (VideoOS.Platform.Messaging): messages from the
// VMS and its plug-ins are JSON files dropped into the folder inbox/ beside the VMS file, each
// {"MessageId": "...", "RelatedKind": "<guid>", "DataType": "<.NET type>", "Data": {...}}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace VideoOS.Platform.Messaging
{
    public delegate object MessageReceiver(Message message, FQID destination, FQID sender);

    public class CommunicationIdFilter
    {
        public CommunicationIdFilter(string messageId) { MessageId = messageId; }
        public string MessageId { get; }
    }

    public class ConnectionStateEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
    }

    [Serializable]
    public class EndPointIdentityData
    {
        public string IdentityName { get; set; }
        public FQID EndPointFQID { get; set; }
    }

    public static class MessageCommunicationManager
    {
        private static MessageCommunication communication;
        public static FQID EndPointFQID { get; } = new FQID { ObjectId = Guid.NewGuid() };

        public static void Start(ServerId serverId) => communication = new MessageCommunication();
        public static MessageCommunication Get(ServerId serverId)
        {
            communication.Connect();
            return communication;
        }
        public static void Stop(ServerId serverId) => communication?.Disconnect();
    }

    public class MessageCommunication
    {
        private readonly List<Tuple<MessageReceiver, CommunicationIdFilter>> filters = new List<Tuple<MessageReceiver, CommunicationIdFilter>>();
        private Thread inboxThread;

        public bool IsConnected { get; private set; }
        public event EventHandler ConnectionStateChangedEvent;

        public object RegisterCommunicationFilter(MessageReceiver receiver, CommunicationIdFilter filter)
        {
            var registration = Tuple.Create(receiver, filter);
            lock (filters) filters.Add(registration);
            return registration;
        }

        public void UnRegisterCommunicationFilter(object registration)
        {
            lock (filters) filters.Remove((Tuple<MessageReceiver, CommunicationIdFilter>)registration);
        }

        /// <summary>
        /// Unlike the MIP SDK, nothing reaches any endpoint: the message is only appended to
        /// sent-messages.jsonl.
        /// </summary>
        public void TransmitMessage(Message message, FQID destinationEndpoint, FQID destinationObject, FQID sender) => Vms.Record(message, destinationEndpoint);

        /// <summary>Connects at once and raises the state change once its caller has subscribed.</summary>
        internal void Connect()
        {
            if (inboxThread != null) return;
            IsConnected = true;
            inboxThread = new Thread(ReadInbox) { IsBackground = true };
            inboxThread.Start();
        }

        internal void Disconnect()
        {
            IsConnected = false;
            inboxThread?.Join();
        }

        private void ReadInbox()
        {
            Thread.Sleep(200);
            ConnectionStateChangedEvent?.Invoke(this, new ConnectionStateEventArgs { IsConnected = true });
            var inbox = Path.Combine(Vms.Folder, "inbox");
            while (IsConnected)
            {
                if (Directory.Exists(inbox))
                    foreach (var file in Directory.GetFiles(inbox, "*.json").OrderBy(f => f))
                    {
                        Deliver(JObject.Parse(File.ReadAllText(file)));
                        File.Delete(file);
                    }
                Thread.Sleep(200);
            }
        }

        private void Deliver(JObject json)
        {
            var typeName = (string)json["DataType"];
            var type = typeName == null ? null : AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
            var message = new Message((string)json["MessageId"], type == null ? null : json["Data"]?.ToObject(type))
            {
                RelatedFQID = json["RelatedKind"] == null ? null : new FQID { Kind = Guid.Parse((string)json["RelatedKind"]) }
            };
            List<Tuple<MessageReceiver, CommunicationIdFilter>> matching;
            lock (filters) matching = filters.Where(f => f.Item2.MessageId == message.MessageId).ToList();
            // Receivers always get null destination and sender here; the MIP SDK passes the
            // endpoints' FQIDs.
            matching.ForEach(f => f.Item1(message, null, null));
        }
    }
}
