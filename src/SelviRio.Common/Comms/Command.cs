/*
 * Base type for commands exchanged as JSON text, plus shared string constants for message and
 * source identifiers. Serialize turns a command into JSON with Json.NET. Deserialize builds an
 * object only for a type on a fixed allow-list, and returns null instead of throwing when anything
 * fails.
 */
using JetBrains.Annotations;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace SelviRio.Common.Comms
{
    public abstract class Command
    {
        /// <summary>
        /// Message identifiers; each value equals its own field name.
        /// </summary>
        public static string MessageIdSelviRioCmdLine = "MessageIdSelviRioCmdLine";
        public static string MessageIdSelviRioIntegrationServiceInfoRequest = "MessageIdSelviRioIntegrationServiceInfoRequest";
        public static string MessageIdSelviRioIntegrationServiceInfo = "MessageIdSelviRioIntegrationServiceInfo";
        public static string MessageIdSelviRioManagementClientTestEvents = "MessageIdSelviRioManagementClientTestEvents";
        public static string MessageIdSelviRioManagementClientTestEventsResponse = "MessageIdSelviRioManagementClientTestEventsResponse";

        /// <summary>
        /// Source identifiers compared as exact strings; the event server value uses an underscore
        /// where the others use hyphens.
        /// </summary>
        public static string SourceIdEventServer = "SelviRio_EventServer";
        public static string SourceIdSmartClient = "SelviRio-SmartClient";
        public static string SourceIdManagementClient = "SelviRio-ManagementClient";
        public static string SourceIdIntegrationService = "SelviRio-IntegrationService";

        /// <summary>
        /// Only these specified types can be deserialized from JSON.
        /// </summary>
        private static readonly Type[] AllowedDeserializationTypes = {
            typeof(IntegrationServiceInfoCommand),
            typeof(DiagnosticsEventsCommand),
            typeof(DiagnosticsEventProcessingFailedCommand)
        };

        /// <summary>
        /// Shared by every derived command and written into its JSON.
        /// </summary>
        public Guid SelviRioId { get; set; }

        /// <summary>
        /// Json.NET writes the runtime type's members, so fields of the derived command are
        /// included.
        /// </summary>
        public static string Serialize(Command cmd)
        {
            return JsonConvert.SerializeObject(cmd);
        }

        [CanBeNull]
        public static object Deserialize(string data, Type type)
        {
            try
            {
                // The check is inside the try, so a type off the list also reaches the catch and
                // returns null; for example, typeof(CalbeviaCommand) yields null.
                if (!AllowedDeserializationTypes.Contains(type))
                {
                    throw new ArgumentException($"The type {type} is not allowed for deserialization.");
                }
                return JsonConvert.DeserializeObject(data, type);
            }
            catch (Exception e)
            {
                // The entry holds the exception text, a blank line, then the raw input.
                Logger.Log(e + "\n\n" + data);
                return null;
            }
        }
    }
}
