/*
 * Queues events from one SelviRio server and delivers them to the VMS Event Server from a
 * long-running task started in the constructor. Callers enqueue through
 * TryEnqueueEventForProcessing, which keeps only events matching a mapping rule and records the
 * VMS events to raise, or through the no-validation path. The loop peeks at the queue head and
 * tries to send it. It then removes it on success, drops it when the queue is over its limit or
 * the event is older than the retention period, or otherwise moves it to the tail for a retry.
 * RefreshSettings swaps configuration while running, and Close stops the loop.
 */
using SelviRio.Common;
using SelviRio.Common.Comms;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;

namespace SelviRio.Service.Domain
{
    /// <summary>
    /// One instance serves one SelviRio server; its queue, limits and settings belong to that
    /// server only.
    /// </summary>
    internal class EventProcessor
    {
        SelviRioSettings settings;
        EventMappingValidator eventsRulesValidator;
        /// <summary>
        /// Callers enqueue from their own threads, while only the processing task dequeues and
        /// requeues; the head event stays in place until its send attempt is decided.
        /// </summary>
        private readonly ConcurrentQueue<EventDto> eventsQueue = new ConcurrentQueue<EventDto>();
        private const string SelviRioEventTypeName = "SelviRio";
        Task processingTask;
        /// <summary>
        /// Cleared by Close; the loop checks it once per pass, so it stops after finishing the
        /// current event or sleep.
        /// </summary>
        private bool _isRunning = true;
        /// <summary>
        /// Checked when a validated event is enqueued and again when a failed head event is
        /// inspected.
        /// </summary>
        int queueSize;
        /// <summary>
        /// In minutes, measured from the event's own date.
        /// </summary>
        int queueRetentionPeriod;

        public SelviRioSettings Settings
        {
            get { return settings; }
            private set { settings = value; }
        }

        /// <summary>
        /// The processing task starts at once, so the processor is live as soon as it is
        /// constructed; the validator is built from the rules of the given settings.
        /// </summary>
        internal EventProcessor(SelviRioSettings settings, int queueSize, int queueRetentionPeriod)
        {
            Settings = settings;
            this.queueSize = queueSize;
            this.queueRetentionPeriod = queueRetentionPeriod;
            eventsRulesValidator = new EventMappingValidator(Settings.EventMappingRules);

            processingTask = Task.Factory.StartNew(ProcessEventsFromQueue, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Enqueues without mapping checks and without the queue size check, so this path can push
        /// the count above queueSize.
        /// </summary>
        public void TryEnqueueEventForProcessingNoValidation(EventDataDto eventDataDto)
        {
            if (eventDataDto == null)
            {
                Logger.Log("No event data provided.");
                return;
            }
            // XProtectEvents is null here, so TrySendEvent would throw when it iterates them. Only
            // the online and offline status types avoid that, because they go through
            // TrySendEventForSelvirioStatusChange, which never reads the list.
            EventDto eventDto = new EventDto { SelviRioIP = Settings.AeroIP, EventData = eventDataDto, XProtectEvents = null };
            eventsQueue.Enqueue(eventDto);
            Logger.Log(String.Format("SelviRio event \"{0}\" ({1}) from SelviRio server {2} was queued for processing.", eventDataDto.EventName, eventDataDto.EventId, eventDto.SelviRioIP));
        }

        /// <summary>
        /// Only events that resolve to at least one VMS event are queued; a rejection is logged
        /// and, for test events, also broadcast as a diagnostics failure so the sender learns why.
        /// </summary>
        public void TryEnqueueEventForProcessing(EventDataDto eventDataDto, bool asTestEvent = false)
        {
            if (eventDataDto == null)
            {
                Logger.Log("No event data provided.");
                return;
            }
            // Each returned rule matched the event; an empty list means no mapping applies.
            List<EventMappingRule> rulesThatWillTriggerXPEvents = eventsRulesValidator.Validate(eventDataDto);
            if (rulesThatWillTriggerXPEvents.Count == 0)
            {
                var error = "SelviRio event \"" + eventDataDto.EventName + "\" from SelviRio server " + Settings.AeroIP + " was not validated for any event mapping and was not queued for processing.";
                Logger.Log(error);
                if (asTestEvent)
                {
                    DiagnosticsEventProcessingFailedCommand message = new DiagnosticsEventProcessingFailedCommand() { AeroIP = Settings.AeroIP, ErrorMessage = error };
                    SelviRioMainBackgroundService.Instance.BroadcastCalbeviaMessage(message);
                }
                return;
            }
            // The set merges the VMS events of all matching rules, so an event listed by several
            // rules is kept once, as decided by XProtectEvent's equality.
            HashSet<XProtectEvent> uniqueEvents = new HashSet<XProtectEvent>();
            foreach (EventMappingRule ruleThatWillTriggerXPEvents in rulesThatWillTriggerXPEvents)
            {
                ruleThatWillTriggerXPEvents.XProtectEvents.ForEach(ev => uniqueEvents.Add(ev));
            }
            // Rules can match yet list no VMS events; that case is rejected separately with its
            // own message.
            if (uniqueEvents.Count == 0)
            {
                var error = "SelviRio event \"" + eventDataDto.EventName + "\" from SelviRio server " + Settings.AeroIP + " was not found to be mapped to any VMS event and was not queued for processing.";
                Logger.Log(error);
                if (asTestEvent)
                {
                    DiagnosticsEventProcessingFailedCommand message = new DiagnosticsEventProcessingFailedCommand() { AeroIP = Settings.AeroIP, ErrorMessage = error };
                    SelviRioMainBackgroundService.Instance.BroadcastCalbeviaMessage(message);
                }
                return;
            }
            EventDto eventDto = new EventDto
            {
                SelviRioIP = Settings.AeroIP,
                EventData = eventDataDto,
                XProtectEvents = uniqueEvents.ToList(),
                IsTest = asTestEvent
            };
            // When full, the new event is dropped and queued events keep their place; with
            // queueSize 100 and 100 already queued, the next event is logged and discarded.
            if (eventsQueue.Count < queueSize)
            {
                eventsQueue.Enqueue(eventDto);
                Logger.Log(String.Format("SelviRio event \"{0}\" ({1}) from SelviRio server {2} was queued for processing.", eventDataDto.EventName, eventDataDto.EventId, eventDto.SelviRioIP));
                Logger.Log(String.Format("{0} events in queue from SelviRio server {1} now.", eventsQueue.Count, eventDto.SelviRioIP));
            }
            else
            {
                Logger.Log(String.Format("SelviRio event \"{0}\" ({1}) from SelviRio server {2} was NOT queued for processing due to full queue.", eventDataDto.EventName, eventDataDto.EventId, eventDto.SelviRioIP));
                Logger.Log(String.Format("{0} events in queue from SelviRio server {1} now.", eventsQueue.Count, eventDto.SelviRioIP));
            }
        }
        
        
        /// <summary>
        /// Each pass handles only the head event, and status events skip zone and camera lookup. A
        /// failing head moves to the tail so the events behind it still get tried. The loop sleeps
        /// 100 ms after a failure or when the queue is empty, and continues at once after a success
        /// so the queue drains quickly.
        /// </summary>
        private void ProcessEventsFromQueue()
        {
            while (_isRunning)
            {
                if (eventsQueue.TryPeek(out var eventDto))
                {
                    bool wasEventSent = false;
                    if (eventDto.EventData.EventType == "SelviRioIsOffline" || eventDto.EventData.EventType == "SelviRioIsOnline")
                    {
                        wasEventSent = TrySendEventForSelvirioStatusChange(eventDto);
                    }
                    else
                    {
                        wasEventSent = TrySendEvent(eventDto);
                    }

                    // An event's age is taken from its own date, not from when it was queued. A
                    // missing or unreadable date falls back to the time of the event's first pass,
                    // kept for the later passes, so that event expires after the retention period
                    // too.
                    var parsedEventDateTime = eventDto.EventDateTime ??= DateTimeParser.ParseDateTimeOrDefaultToNow(eventDto.EventData.Date);
                    // If converting the date to UTC throws, the current time is used, so that pass
                    // cannot expire the event by age.
                    var eventDateTime = DateTime.UtcNow;
                    try
                    {
                        eventDateTime = parsedEventDateTime.ToUniversalTime();
                    }
                    catch
                    {
                    }

                    if (wasEventSent)
                    {
                        eventsQueue.TryDequeue(out _);
                        Logger.Log(String.Format("Dequeued from processing due to successful sending: SelviRio event \"{0}\" ({1}) from SelviRio server {2}.", eventDto.EventData.EventName, eventDto.EventData.EventId, eventDto.SelviRioIP));
                        Logger.Log(String.Format("{0} events in queue from SelviRio server {1} now.", eventsQueue.Count, eventDto.SelviRioIP));
                    }
                    else
                    {
                        // Reached only when the queue has grown beyond queueSize, for example
                        // through the no-validation path or after RefreshSettings lowered the
                        // limit. With limit 5 and 8 queued, failing head events are dropped until
                        // the count is back to 5.
                        if (eventsQueue.Count > queueSize)
                        {
                            eventsQueue.TryDequeue(out _);
                            Logger.Log(String.Format("Dequeued from processing due to queue reaching count limit ({0} events): SelviRio event \"{1}\" ({2}) from SelviRio server {3}.", queueSize, eventDto.EventData.EventName, eventDto.EventData.EventId, eventDto.SelviRioIP));
                            Logger.Log(String.Format("{0} events in queue from SelviRio server {1} now.", eventsQueue.Count, eventDto.SelviRioIP));
                        }
                        else if (eventDateTime.AddMinutes(queueRetentionPeriod) < DateTime.UtcNow)
                        {
                            eventsQueue.TryDequeue(out _);
                            Logger.Log(String.Format("Dequeued from processing due to queue spent time limit ({0} minutes): SelviRio event \"{1}\" ({2}) from SelviRio server {3}.", queueRetentionPeriod, eventDto.EventData.EventName, eventDto.EventData.EventId, eventDto.SelviRioIP));
                            Logger.Log(String.Format("{0} events in queue from SelviRio server {1} now.", eventsQueue.Count, eventDto.SelviRioIP));
                        }
                        else
                        {
                            // The dequeued item is the peeked one because only this task removes
                            // items; moving it to the tail lets the events behind it be tried
                            // before it comes up again.
                            eventsQueue.TryDequeue(out var tempEventDto);
                            eventsQueue.Enqueue(tempEventDto);

                            // The requeue is logged only the first time, so an event retried many
                            // times does not flood the log.
                            if (!tempEventDto.EnquedAtLeastTwice)
                            {
                                Logger.Log(String.Format("Requeued for processing: SelviRio event \"{0}\" ({1}) from SelviRio server {2}.", eventDto.EventData.EventName, eventDto.EventData.EventId, eventDto.SelviRioIP));
                                Logger.Log(String.Format("{0} events in queue from SelviRio server {1} now.", eventsQueue.Count, eventDto.SelviRioIP));
                                tempEventDto.EnquedAtLeastTwice = true;
                            }
                        }
                    }

                    if (!wasEventSent)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Raises a status event with no camera source or references. It carries the server address
        /// in CustomTag and the status type as name and message. It needs only the Event Server to
        /// be online, and returns false so the loop retries or expires the event.
        /// </summary>
        private bool TrySendEventForSelvirioStatusChange(EventDto eventDto)
        {
            EventHeader eventHeader = new EventHeader()
            {
                ID = Guid.NewGuid(),
                Class = SelviRioEventTypeName,
                Type = SelviRioEventTypeName,
                Timestamp = System.DateTime.UtcNow,
                Message = eventDto.EventData.EventType,
                Name = eventDto.EventData.EventType,
                Source = null,
                CustomTag = eventDto.SelviRioIP
            };
            var analyticsEvent = new AnalyticsEvent()
            {
                EventHeader = eventHeader,
                Description = "Selvirio AnalyticsEvent Status Message",
                ReferenceList = new ReferenceList()
            };

            Message msg = new Message("Server.NewEventCommand")
            {
                Data = analyticsEvent,
                RelatedFQID = null
            };
            if (!SelviRioMainBackgroundService.Instance.EventServerIsOnline)
            {
                Logger.Log($"Event Server is offline, Integration service event \"{eventDto.EventData.EventName}\" ({eventDto.EventData.EventId}) for SelviRio server {eventDto.SelviRioIP} was not sent to the VMS Event Server.");
                return false;
            }

            try
            {
                EnvironmentManager.Instance.SendMessage(msg);
                Logger.Log($"Integration service event \"{eventDto.EventData.EventName}\" ({eventDto.EventData.EventId}) for SelviRio server {eventDto.SelviRioIP} was sent to the VMS Event Server.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                return false;
            }
        }
        

        /// <summary>
        /// Returns true once every mapped VMS event has been handed to its sender; the senders
        /// catch exceptions from the send call itself, so one failed send neither stops the rest
        /// nor makes the event retry. Returns false for a missing zone mapping, no resolvable
        /// cameras, an offline Event Server or any exception here, leaving the event to the loop's
        /// retry and expiry rules.
        /// </summary>
        private bool TrySendEvent(EventDto eventDto)
        {
            try
            {
                ZoneMapping zoneMapping = GetZoneMappingForEvent(eventDto.EventData);
                if (zoneMapping == null)
                {
                    // The flag is shared by all failure reasons below, so only the first failure
                    // of an event is logged (and broadcast for tests), whichever reason it is,
                    // even though the event fails again on each retry.
                    if (!eventDto.FailedSendingLogged)
                    {
                        var txt = String.Format("No zone mapping found for SelviRio event \"{0}\" ({1}) from SelviRio server {2}. Make sure a zone mapping was created for the zone of the SelviRio event.", eventDto.EventData.EventName, eventDto.EventData.EventId, eventDto.SelviRioIP);
                        Logger.Log(txt);
                        eventDto.FailedSendingLogged = true;
                        if (eventDto.IsTest)
                        {
                            DiagnosticsEventProcessingFailedCommand message = new DiagnosticsEventProcessingFailedCommand() { AeroIP = Settings.AeroIP, ErrorMessage = txt };
                            SelviRioMainBackgroundService.Instance.BroadcastCalbeviaMessage(message);
                        }
                    }
                    return false;
                }

                var sourceItems = GetSourceItemsFromZoneMapping(zoneMapping);
                if (sourceItems.Count == 0)
                {
                    if (!eventDto.FailedSendingLogged)
                    {
                        var txt = String.Format("No sources found for SelviRio event \"{0}\" ({1}) from SelviRio server {2}. Make sure a zone mapping was created for the zone of the SelviRio event and that the Integration Service VMS user has access to the cameras.", eventDto.EventData.EventName, eventDto.EventData.EventId, eventDto.SelviRioIP);
                        Logger.Log(txt);
                        eventDto.FailedSendingLogged = true;
                        if (eventDto.IsTest)
                        {
                            DiagnosticsEventProcessingFailedCommand message = new DiagnosticsEventProcessingFailedCommand() { AeroIP = Settings.AeroIP, ErrorMessage = txt };
                            SelviRioMainBackgroundService.Instance.BroadcastCalbeviaMessage(message);
                        }
                    }
                    return false;
                }

                // Because this check comes after the lookups, mapping and camera problems are
                // still reported while the Event Server is down.
                if (!SelviRioMainBackgroundService.Instance.EventServerIsOnline)
                {
                    if (!eventDto.FailedSendingLogged)
                    {
                        Logger.Log(String.Format("VMS Event Server is offline. SelviRio event \"{0}\" ({1}) from SelviRio server {2} was not sent to the VMS Event Server.", eventDto.EventData.EventName, eventDto.EventData.EventId, eventDto.SelviRioIP));
                        eventDto.FailedSendingLogged = true;
                    }
                    return false;
                }

                foreach (XProtectEvent xProtectEvent in eventDto.XProtectEvents)
                {
                    if (xProtectEvent.IsUserDefined)
                    {
                        SendUserDefinedEvent(xProtectEvent, sourceItems, eventDto);
                    }
                    else
                    {
                        SendAnalyticsEvent(xProtectEvent, sourceItems, eventDto, zoneMapping.ZoneName, zoneMapping.MapId);
						
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                // Setting the flag here also silences the reason messages above for this event's
                // later retries.
                eventDto.FailedSendingLogged = true;
                return false;
            }
        }


        /// <summary>
        /// The first camera becomes the event source and the message's related item, while every
        /// camera goes into the reference list; TrySendEvent calls this only with a non-empty list.
        /// </summary>
        private void SendAnalyticsEvent(XProtectEvent xProtectEvent, List<Item> sourceItems, EventDto eventDto, string mappedZoneName, string mappedMapId)
        {
            var sourceItem = sourceItems.FirstOrDefault();
            EventHeader eventHeader = new EventHeader()
            {
                ID = Guid.NewGuid(),
                Name = eventDto.EventData.EventType,
                Class = "Analytics",
                Type = SelviRioEventTypeName,
                Timestamp = System.DateTime.UtcNow,
                Message = xProtectEvent.Name,
                Source = new EventSource
                {
                    FQID = sourceItem.FQID,
                    Name = sourceItem.Name
                }
            };
            // Fields are joined by '&' in the order map id, server address, asset name, zone name,
            // event name, event type.
            var vendorData = mappedMapId + "&" + eventDto.SelviRioIP + "&" + eventDto.EventData.AssetName + "&" + mappedZoneName + "&" + eventDto.EventData.EventName + "&" + eventDto.EventData.EventType;
            // Test events carry the server address and an IsTest marker in the vendor name, as in
            // "SelviRio&<server address>&IsTest"; other events use "SelviRio" alone.
            var vendorName = eventDto.IsTest ? "SelviRio&" + eventDto.SelviRioIP + "&IsTest" : SelviRioEventTypeName;
            var analyticsEvent = new AnalyticsEvent()
            {
                EventHeader = eventHeader,
                Description = "SelviRio Analytics Event",
                Vendor = new Vendor()
                {
                    Name = vendorName,
                    CustomData = vendorData
                },
                ReferenceList = new ReferenceList()
            };
            analyticsEvent.ReferenceList.AddRange(sourceItems.Select(item => new Reference() { FQID = item.FQID }));

            try
            {
                Message msg = new Message("Server.NewEventCommand")
                {
                    Data = analyticsEvent,
                    RelatedFQID = eventHeader.Source.FQID
                };
                EnvironmentManager.Instance.SendMessage(msg);
                Logger.Log(String.Format("SelviRio event \"{0}\" ({1}) from SelviRio server {2} was sent to the VMS Event Server as a \"{3}\" VMS event.", eventDto.EventData.EventName, eventDto.EventData.EventId, eventDto.SelviRioIP, xProtectEvent.Name));
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
        }

        /// <summary>
        /// A user-defined event is triggered by posting a TriggerCommand to the event's
        /// configuration item, with the camera FQIDs as data. Guid.Parse and the configuration
        /// lookup sit outside the try, so their exceptions reach TrySendEvent's handler.
        /// </summary>
        private void SendUserDefinedEvent(XProtectEvent xProtectEvent, List<Item> sourceItems, EventDto eventDto)
        {
            var eventId = Guid.Parse(xProtectEvent.Id);
            var eventItem = VideoOS.Platform.Configuration.Instance.GetItem(eventId, Kind.TriggerEvent);
            // A missing item is logged and skipped, and the other VMS events of the same SelviRio
            // event are still sent.
            if (eventItem == null)
            {
                Logger.Log("The user defined event " + xProtectEvent.Name + " (" + xProtectEvent.Id + ") could not be loaded from the VMS configuration or the Integration Service VMS user does not have enough permissions.");
                return;
            }
            List<FQID> sourceFqids = new List<FQID>(sourceItems.Select(item => item.FQID));
            Message msg = new Message(MessageId.Control.TriggerCommand)
            {
                Data = sourceFqids,
            };

            try
            {
                EnvironmentManager.Instance.PostMessage(msg, eventItem.FQID);
                Logger.Log(String.Format("SelviRio event \"{0}\" ({1}) from SelviRio server {2} was sent to the VMS Event Server as a \"{3}\" VMS event.", eventDto.EventData.EventName, eventDto.EventData.EventId, eventDto.SelviRioIP, eventItem.Name));
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
        }
        /// <summary>
        /// Picks the first zone mapping, in settings order, whose ZoneId equals any of the event's
        /// leaf zone ids; null when none matches.
        /// </summary>
        private ZoneMapping GetZoneMappingForEvent(EventDataDto eventDataDto)
        {
            return settings.ZoneMappings.FirstOrDefault(zm => eventDataDto.LeafZoneId.Any(leafZoneId => leafZoneId == zm.ZoneId));
        }

        /// <summary>
        /// Camera ids that are not GUIDs, and cameras the configuration does not return, are
        /// skipped, so the list holds only resolvable cameras and can be empty.
        /// </summary>
        private List<Item> GetSourceItemsFromZoneMapping(ZoneMapping zoneMapping)
        {
            List<Item> items = new List<Item>();
            if (zoneMapping == null)
                return items;

            foreach (var camera in zoneMapping.Cameras)
            {
                if (!Guid.TryParse(camera.Id, out Guid cameraId))
                    continue;
                Item cameraItem = GetCameraItem(cameraId);
                if (cameraItem != null)
                {
                    items.Add(cameraItem);
                }
            }

            return items;
        }

        /// <summary>
        /// Lookup exceptions are logged and turned into null, so one bad camera does not abort
        /// building the list.
        /// </summary>
        private Item GetCameraItem(Guid cameraId)
        {
            Item cameraItem = null;
            try
            {
                cameraItem = VideoOS.Platform.Configuration.Instance.GetItem(cameraId, VideoOS.Platform.Kind.Camera);
            }
            catch (Exception e)
            {
                Logger.Log(String.Format("Failed getting camera item for cameraId {0}. {1}.", cameraId, e));
            }

            return cameraItem;
        }

        /// <summary>
        /// Later calls use the new settings, limits and validator. Events already queued keep the
        /// VMS events resolved when they were enqueued, and the new limits apply at the next check
        /// of the queue head.
        /// </summary>
        internal void RefreshSettings(SelviRioSettings settings, int queueSize, int queueRetentionPeriod)
        {
            this.queueSize = queueSize;
            this.queueRetentionPeriod = queueRetentionPeriod;
            Settings = settings;
            eventsRulesValidator = new EventMappingValidator(Settings.EventMappingRules);
        }

        /// <summary>
        /// Blocks until the processing loop ends, which can take one send attempt plus one sleep;
        /// events still queued are left unsent.
        /// </summary>
        public void Close()
        {
            Logger.Log("Stopping event processor for SelviRio server " + settings.AeroIP + ".");
            _isRunning = false;
            processingTask.Wait();
        }
    }
}
