/*
 * Keeps one EventProcessor per SelviRio server in a process-wide singleton, keyed by the settings
 * ItemId. Start and refresh create, update or close processors from the current settings list.
 * Incoming events go to the processor whose server address matches the sender, with mapping
 * validation or, when skipValidation is set, without it.
 */
using System;
using SelviRio.Common;
using System.Linq;
using System.Collections.Generic;
using SelviRio.Common.Comms;
using System.Collections.Concurrent;

namespace SelviRio.Service.Domain
{
    internal sealed class EventProcessorManager
    {
        public static EventProcessorManager Instance { get; private set; } = new EventProcessorManager();
        internal ConcurrentDictionary<Guid, EventProcessor> EventProcessors = new ConcurrentDictionary<Guid, EventProcessor>();

        private EventProcessorManager()
        {
        }

        /// <summary>
        /// An ItemId already present makes TryAdd fail; the existing processor stays in place and
        /// the failure is logged.
        /// </summary>
        internal void StartEventProcessors(List<SelviRioSettings> settings, int queueSize, int queueRetentionPeriod)
        {
            if (settings == null || settings.Count == 0)
            {
                Logger.Log("No complete SelviRio settings were found. No event processors were started.");
                return;
            }
            foreach (SelviRioSettings setting in settings)
            {
                if (EventProcessors.TryAdd(setting.ItemId, new EventProcessor(setting, queueSize, queueRetentionPeriod)))
                {
                    Logger.Log("Started event processor for SelviRio server: " + setting.AeroIP + ".");
                }
                else
                {
                    Logger.Log("Failed to start event processor for SelviRio server: " + setting.AeroIP + ".");
                }
            }
        }

        /// <summary>
        /// Works in three steps. It closes and removes processors whose ItemId is no longer listed,
        /// updates surviving ones in place so their queued events are kept, and starts processors
        /// for new ids. Example: with A and B running and a new list of B and C, A is closed, B
        /// refreshed and C started.
        /// </summary>
        internal void RefreshEventProcessors(List<SelviRioSettings> allSettings, int queueSize, int queueRetentionPeriod)
        {
            Logger.Log("Refreshing the event processors.");
            var oldEventProcessorsIds = EventProcessors.Keys.Except(allSettings.Select(s => s.ItemId)).ToList();
            foreach (var oldEventProcessorId in oldEventProcessorsIds)
            {
                if (EventProcessors.TryRemove(oldEventProcessorId, out var eventProcessor))
                {
                    eventProcessor.Close();
                    Logger.Log("Removed event processor for SelviRio server " + eventProcessor.Settings.AeroIP + ".");
                }
            }

            foreach (SelviRioSettings setting in allSettings)
            {
                if (EventProcessors.TryGetValue(setting.ItemId, out var eventProcessor))
                {
                    eventProcessor.RefreshSettings(setting, queueSize, queueRetentionPeriod);
                }
                else
                {
                    EventProcessors.TryAdd(setting.ItemId, new EventProcessor(setting, queueSize, queueRetentionPeriod));
                    Logger.Log("Started event processor for SelviRio server " + setting.AeroIP + ".");
                }
            }
        }
        /// <summary>
        /// Events from an address matching no processor are logged and dropped; skipValidation
        /// bypasses the mapping rules and the queue size check.
        /// </summary>
        internal void EnqueueToEventProcessor(EventDataDto eventDataDto, string selvirioIP, bool skipValidation = false)
        {
            var eventProcessor = GetEventProcessorByIP(selvirioIP);
            if (eventProcessor == null)
            {
                Logger.Log("Received event " + eventDataDto.EventType + " from an unknown SelviRio server " + selvirioIP + ". The event was dropped.");
                return;
            }
            if (skipValidation)
            {
                eventProcessor.TryEnqueueEventForProcessingNoValidation(eventDataDto);
            }
            else
            {
                eventProcessor.TryEnqueueEventForProcessing(eventDataDto);
            }
        }

        /// <summary>
        /// Returns the first matching processor in dictionary enumeration order, or null when none
        /// matches.
        /// </summary>
        private EventProcessor GetEventProcessorByIP(string ip)
        {
            // The whole address (status events) or its host (events posted from that host) must
            // match, so an address that is only part of another server's address selects nothing.
            // An address without a scheme is read as https, as the health client does.
            return EventProcessors.Values.FirstOrDefault(ep => ep.Settings.AeroIP == ip ||
                Uri.TryCreate(ep.Settings.AeroIP.Contains("://") ? ep.Settings.AeroIP : "https://" + ep.Settings.AeroIP, UriKind.Absolute, out var address) && string.Equals(address.DnsSafeHost, ip, StringComparison.OrdinalIgnoreCase));
        }
        private void MessageCommunication_ConnectionStateChangedEvent(object sender, EventArgs e)
        {
            bool connected = ((VideoOS.Platform.Messaging.ConnectionStateEventArgs)e).IsConnected;
        }
        /// <summary>
        /// Closes processors one after another, each waiting for its loop to end; the entries
        /// remain in the dictionary.
        /// </summary>
        internal void StopEventProcessors()
        {
            foreach (var entry in EventProcessors)
            {
                entry.Value?.Close();
                Logger.Log("Stopped event processor for SelviRio server " + entry.Value.Settings.AeroIP + ".");
            }
        }
    }
}
