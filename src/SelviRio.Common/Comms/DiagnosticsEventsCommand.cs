/*
 * Two allow-listed JSON commands: one carries a test event for an Aero IP, the other reports a
 * failure with an error message.
 */
using System;
using VideoOS.Platform.Messaging;

namespace SelviRio.Common.Comms
{
    [Serializable]
    public class DiagnosticsEventsCommand : Command
    {
        public DiagnosticsEventsCommand()
        {
        }

        public string AeroIP { get; set; }

        public SelviRioTestEvent DiagnosticEvent { get; set; }
    }

    public class DiagnosticsEventProcessingFailedCommand : Command
    {
        public string AeroIP { get; set; }
        public string ErrorMessage { get; set; }
    }
}
