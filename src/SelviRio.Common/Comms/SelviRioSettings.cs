/*
 * Per-item connection settings stored as XML through one shared XmlSerializer. Serialize writes
 * the whole object to a string. Deserialize returns null for blank input or any parse failure, and
 * logs the failure with the input. The Aero username and password are marked XmlIgnore, so they
 * are left out of the XML and come back as empty strings after a round trip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Xml.Serialization;

namespace SelviRio.Common.Comms
{
    [Serializable]
    public class SelviRioSettings
    {
        /// <summary>
        /// Created once and shared by Serialize and Deserialize.
        /// </summary>
        private static XmlSerializer _serializer = new XmlSerializer(typeof(SelviRioSettings));

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances during
        /// Deserialize.
        /// </summary>
        public SelviRioSettings()
            : this(string.Empty)
        {
        }

        public SelviRioSettings(string name)
        {
        }

        public Guid ItemId { get; set; }
        public string ItemName { get; set; }

        public string AeroIP { get; set; } = string.Empty;

        /// <summary>
        /// Not written to XML, so credentials must be supplied separately after loading.
        /// </summary>
        [XmlIgnore]
        public string AeroUsername { get; set; } = string.Empty;

        [XmlIgnore]
        public string AeroPassword { get; set; } = string.Empty;

        public bool IgnoreCertificateValidation { get; set; }

        public bool UpdateSelviRioItemsAtStartup { get; set; }

        public DateTime? LastUpdatedUtc { get; set; }

        public List<EventMappingRule> EventMappingRules { get; set; } = new List<EventMappingRule>();

        public List<ZoneMapping> ZoneMappings { get; set; } = new List<ZoneMapping>();

        public static string Serialize( SelviRioSettings selviRioSettings)
        {
            using TextWriter textWriter = new StringWriter();
            _serializer.Serialize(textWriter, selviRioSettings);
            return textWriter.ToString();
        }

        public static SelviRioSettings Deserialize(string data)
        {
            // Empty or whitespace-only text returns null without logging, unlike a parse failure.
            if (string.IsNullOrWhiteSpace(data))
                return null;

            try
            {
                using TextReader textReader = new StringReader(data);
                return (SelviRioSettings)_serializer.Deserialize(textReader);
            }
            catch (Exception e)
            {
                // The log entry holds the exception, a blank line, then the rejected XML.
                Logger.Log(e + "\n\n" + data);
                return null;
            }
        }
    }
}
