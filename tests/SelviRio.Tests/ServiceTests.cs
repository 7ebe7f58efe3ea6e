/*
 * Runs the service end to end and checks it through its HTTP API, the messages it sends and its
 * log. RunningService builds the run that every ServiceTests test shares, with a VMS configuration
 * holding one camera, one user-defined event and two SelviRio servers. Tests post events to the
 * API or deliver messages through the run, then wait for sent messages or log lines.
 * ServiceLifecycleTests start their own runs to cover login retries, configuration backup and
 * reload, queue limits and shutdown. Results arrive asynchronously, so most checks go through
 * TestHost.WaitUntil and pass the log as the failure message.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.IO;
using Newtonsoft.Json.Linq;
using SelviRio.Common;
using SelviRio.Common.Comms;
using Xunit;

namespace SelviRio.Tests
{
    /// <summary>
    /// The service under mono-service on the VMS stand-in, with one SelviRio server that answers
    /// and one address where nothing listens.
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        /// <summary>
        /// Ids of the camera and the user-defined trigger event that Vms declares; the tests look
        /// for them again in the messages sent.
        /// </summary>
        public static readonly Guid Camera = Guid.NewGuid();
        public static readonly Guid DoorAlarm = Guid.NewGuid();
        public readonly SelviRioServerStandIn Online = new SelviRioServerStandIn();
        /// <summary>
        /// A free port where nothing listens, so the server at this address is reported offline.
        /// </summary>
        public readonly string OfflineAddress = $"http://localhost:{TestHost.FreePort()}";
        public readonly string OnlineAddress;
        internal readonly ServiceRun Run;

        public RunningService()
        {
            // The trailing slash is removed so the address compares equal to the one the service
            // puts into CustomTag, CustomData and vendor names.
            OnlineAddress = Online.Address.TrimEnd('/');
            var online = Settings(OnlineAddress);
            // Zone 7 on map-1 carries the camera, so events with LeafZoneId 7 from the online
            // server go to that camera.
            var zone = new ZoneMapping { ZoneId = 7, ZoneName = "Hall", MapId = "map-1" };
            zone.Cameras.Add(new ZoneMappingCamera { Id = Camera.ToString() });
            online.ZoneMappings.Add(zone);
            // Queue size 100; the offline server's settings have no rules and no zone mappings.
            Run = new ServiceRun(Vms(100, online, new SelviRioSettings { ItemId = Guid.NewGuid(), AeroIP = OfflineAddress })).Start();
        }

        /// <summary>Settings whose one rule maps events of type Alarm to an analytics and a user-defined event.</summary>
        public static SelviRioSettings Settings(string address)
        {
            var settings = new SelviRioSettings { ItemId = Guid.NewGuid(), AeroIP = address };
            var rule = new EventMappingRule { Name = "Alarms", IsActive = true };
            // The rule is keyed on the type name alone, so events of any other type find no rule.
            rule.Conditions.EventTypeCondition.EventTypes.Add(new SelviRioEventTypeDto { Name = "Alarm" });
            rule.XProtectEvents.Add(new XProtectEvent { Id = "analytics", Name = "SelviRio Alarm" });
            // The user-defined event takes DoorAlarm's id so the trigger command can be checked
            // against it.
            rule.XProtectEvents.Add(new XProtectEvent { Id = DoorAlarm.ToString(), Name = "Door alarm", IsUserDefined = true });
            settings.EventMappingRules.Add(rule);
            return settings;
        }

        public static string Vms(int queueSize, params SelviRioSettings[] items)
        {
            // The two option entries are keyed by fixed ids; the first takes queueSize, which the
            // backup test sets to 1 to fill the queue, and the second is always 10. Each settings
            // object then becomes an item through TestHost.SettingsItem.
            return $"<option id=\"bf39c282-9918-4220-87d2-148844e349de\">{queueSize}</option><option id=\"6b5b317f-86e8-48e9-aa12-a4f018c7903f\">10</option>" +
                $"<item id=\"{Camera}\" kind=\"Camera\" name=\"Cam 1\" /><item id=\"{DoorAlarm}\" kind=\"TriggerEvent\" name=\"Door alarm\" />" +
                string.Concat(items.Select(TestHost.SettingsItem));
        }

        public void Dispose()
        {
            Run.Dispose();
            Online.Dispose();
        }
    }

    /// <summary>
    /// All tests here share one running service, so tests that post events give them unique names
    /// with a GUID and pick their own messages out from those of the others.
    /// </summary>
    public class ServiceTests : IClassFixture<RunningService>
    {
        private readonly RunningService service;
        private readonly HttpClient client = new HttpClient();

        public ServiceTests(RunningService service)
        {
            this.service = service;
        }

        /// <summary>
        /// ApiPort is the port on which the run's service serves its HTTP API.
        /// </summary>
        private string Api(string path) => $"http://127.0.0.1:{service.Run.ApiPort}/api/{path}";

        private HttpStatusCode Post(string path, string body) => client.PostAsync(Api(path), new StringContent(body)).Result.StatusCode;

        /// <summary>
        /// Builds a management client test-event message: the event JSON sits in an entry, together
        /// with the server address it should appear to come from, and that entry is serialized
        /// again to a string under Data.Entry.
        /// </summary>
        private static JObject TestEvent(string address, string eventJson)
        {
            var entry = new JObject { ["AeroIP"] = address, ["DiagnosticEvent"] = new JObject { ["EventContent"] = eventJson } };
            return new JObject
            {
                ["MessageId"] = Command.MessageIdSelviRioManagementClientTestEvents,
                ["DataType"] = typeof(CalbeviaCommand).FullName,
                ["Data"] = new JObject { ["Source"] = new JObject { ["IdentityName"] = Command.SourceIdManagementClient }, ["Entry"] = entry.ToString() }
            };
        }

        [Fact]
        public void GetEventsAnswersTestGet()
        {
            // A GET on events/ answers with a fixed JSON body.
            Assert.Equal("{\"result\":\"Test GET\"}", client.GetStringAsync(Api("events/")).Result);
        }

        [Fact]
        public void PostedEventIsSentToTheZoneCamerasOnlyWhenARuleAcceptsIt()
        {
            var name = "Pánico " + Guid.NewGuid();
            Assert.Equal(HttpStatusCode.OK, Post("events/", $"{{\"EventId\":5,\"EventName\":\"{name}\",\"EventType\":\"Alarm\",\"AssetName\":\"Tag 9\",\"LeafZoneId\":[7]}}"));
            // Info matches no rule, so the event is only logged.
            Assert.Equal(HttpStatusCode.OK, Post("events/", "{\"EventName\":\"Unmapped\",\"EventType\":\"Info\",\"LeafZoneId\":[7]}"));
            // A body that is not JSON is answered with BadRequest; the path without a trailing
            // slash is routed to the same handler.
            Assert.Equal(HttpStatusCode.BadRequest, Post("events", "not json"));

            Assert.True(TestHost.WaitUntil(() => service.Run.Sent("Control.TriggerCommand").Any()), service.Run.Log);
            // Among all analytics events sent so far, exactly one carries this test's event name
            // in its CustomData.
            var analytics = service.Run.Sent("Server.NewEventCommand").Single(m => ((string)m.SelectToken("Data.Vendor.CustomData"))?.Contains(name) == true);
            Assert.Equal($"map-1&{service.OnlineAddress}&Tag 9&Hall&{name}&Alarm", (string)analytics["Data"]["Vendor"]["CustomData"]);
            // Both the event source and its single reference are the camera of zone 7.
            Assert.Equal(RunningService.Camera, (Guid)analytics["Data"]["EventHeader"]["Source"]["FQID"]["ObjectId"]);
            Assert.Equal(RunningService.Camera, (Guid)analytics["Data"]["ReferenceList"].Single()["FQID"]["ObjectId"]);
            var trigger = service.Run.Sent("Control.TriggerCommand").Single();
            // The user-defined event is triggered with the camera as its data.
            Assert.Equal(RunningService.DoorAlarm, (Guid)trigger["Destination"]["ObjectId"]);
            Assert.Equal(RunningService.Camera, (Guid)trigger["Data"].Single()["ObjectId"]);
            Assert.Contains("SelviRio event \"Unmapped\" from SelviRio server", service.Run.Log);
            // The Info event must not reach the VMS as an event.
            Assert.DoesNotContain(service.Run.Sent("Server.NewEventCommand"), m => (string)m["Data"]["EventHeader"]["Name"] == "Info");
            Assert.Contains("Could not deserialize to EventDataDto", service.Run.Log);
        }

        [Fact]
        public void PasswordChangeIsRefusedFromOtherThanIPv6Loopback()
        {
            Assert.Equal(HttpStatusCode.BadRequest, Post("password/", "new password"));
            Assert.Contains("password change request from 127.0.0.1", service.Run.Log);
        }

        [Fact]
        public void StatusLoopReportsEachServerOnlineOrOfflineAndAgainWhenItChanges()
        {
            // True when exactly one status event with that message was sent tagged with that
            // address; exactly one proves a status is not sent again while it stays the same.
            Func<string, string, bool> sent = (status, address) => service.Run.Sent("Server.NewEventCommand").Count(m => (string)m["Data"]["EventHeader"]["Message"] == status && (string)m["Data"]["EventHeader"]["CustomTag"] == address) == 1;
            Assert.True(TestHost.WaitUntil(() => sent("SelviRioIsOnline", service.OnlineAddress) && sent("SelviRioIsOffline", service.OfflineAddress)), service.Run.Log);
            // The latest integration service info entry lists each server's address, online flag
            // and certificate status.
            var info = JObject.Parse((string)service.Run.Sent(Command.MessageIdSelviRioIntegrationServiceInfo).Last()["Data"]["Entry"]);
            // Entries are ordered by string length, and the expected order puts the online address
            // first.
            Assert.Equal(new[] { service.OnlineAddress + " True", service.OfflineAddress + " False" }, info["SelviRioInfos"].Select(i => $"{i["BaseAddress"]} {i["IsOnline"]}").OrderBy(s => s.Length));
            // Index 0 is the first entry as sent, not as sorted above.
            Assert.Equal((int)CertificateStatus.Missing, (int)info["SelviRioInfos"][0]["CertificateStatus"]);

            // Stopping the online server must lead to exactly one offline report for its address.
            service.Online.Dispose();
            Assert.True(TestHost.WaitUntil(() => sent("SelviRioIsOffline", service.OnlineAddress)), service.Run.Log);
        }

        [Fact]
        public void ManagementClientTestEventIsSentOrItsFailureAnswered()
        {
            var name = "Test " + Guid.NewGuid();
            // The mapped test event should be sent as an event whose vendor name marks it as a
            // test from this server.
            service.Run.Deliver(TestEvent(service.OnlineAddress, $"{{\"EventName\":\"{name}\",\"EventType\":\"Alarm\",\"LeafZoneId\":[7]}}"));
            // The Info test event fails validation, and exactly one response is expected, carrying
            // the error for it.
            service.Run.Deliver(TestEvent(service.OnlineAddress, "{\"EventName\":\"Unmapped test\",\"EventType\":\"Info\"}"));

            Assert.True(TestHost.WaitUntil(() => service.Run.Sent(Command.MessageIdSelviRioManagementClientTestEventsResponse).Any()), service.Run.Log);
            var failure = JObject.Parse((string)service.Run.Sent(Command.MessageIdSelviRioManagementClientTestEventsResponse).Single()["Data"]["Entry"]);
            Assert.Contains("\"Unmapped test\" from SelviRio server " + service.OnlineAddress + " was not validated", (string)failure["ErrorMessage"]);
            Assert.True(TestHost.WaitUntil(() => service.Run.Sent("Server.NewEventCommand").Any(m => (string)m.SelectToken("Data.Vendor.Name") == $"SelviRio&{service.OnlineAddress}&IsTest")), service.Run.Log);
        }
    }

    public class ServiceLifecycleTests
    {
        /// <summary>How many log lines say that the processor of that address was started, removed or stopped.</summary>
        private static int Processor(ServiceRun run, string verb, string address)
        {
            // The check that the line ends with a space, the address and a period keeps one
            // address from matching a longer one that ends with the same text.
            return run.Log.Split('\n').Count(line => line.Contains(verb + " event processor for SelviRio server") && line.TrimEnd().EndsWith(" " + address + "."));
        }

        [Fact]
        public void LoginRetriesUntilTheVmsIsFoundButNotAfterWrongCredentials()
        {
            // Basic-user login with the credentials that the VMS content below accepts.
            Action<SelviRioIntegrationServiceConfiguration> basic = c => { c.AuthenticationMethodProperty = VMSAuthenticationMethod.XProtectBasicUser; c.VMSBasicUsername = "svc"; c.VMSBasicPassword = "secret"; };
            using (var run = new ServiceRun("<user name=\"svc\" password=\"secret\" />", basic))
            {
                // With the VMS file moved away before Start, the login finds no management server
                // and must keep retrying until the file returns.
                File.Move(run.VmsFile, run.VmsFile + ".later");
                run.Start();
                Assert.True(TestHost.WaitUntil(() => run.Log.Contains("Management server not found")), run.Log);
                File.Move(run.VmsFile + ".later", run.VmsFile);
                Assert.True(TestHost.WaitUntil(() => run.Log.Contains("Logged in to Management Server.")), run.Log);
            }
            // With a wrong password the service logs invalid credentials, and even after the VMS
            // accepts that password it must not log in within 2.5 seconds, so it does not retry
            // after wrong credentials.
            using (var run = new ServiceRun("<user name=\"svc\" password=\"secret\" />", c => { basic(c); c.VMSBasicPassword = "wrong"; }).Start())
            {
                Assert.True(TestHost.WaitUntil(() => run.Log.Contains("Invalid credentials")), run.Log);
                run.WriteVms("<user name=\"svc\" password=\"wrong\" />");
                System.Threading.Thread.Sleep(2500);
                Assert.DoesNotContain("Logged in to Management Server.", run.Log);
            }
            // A host name that cannot form a URI is logged as a UriFormatException, with no
            // NullReferenceException after it.
            using (var run = new ServiceRun("", c => c.VMSIP = "no such host").Start())
            {
                Assert.True(TestHost.WaitUntil(() => run.Log.Contains("Unable to login to Management Server.")), run.Log);
                Assert.Contains("Error connecting to : System.UriFormatException", run.Log);
                Assert.DoesNotContain("NullReferenceException", run.Log);
            }
        }

        [Fact]
        public void BlankBasicCredentialsAreRetriedQuietly()
        {
            // Basic authentication with no username or password configured.
            using (var run = new ServiceRun("", c => c.AuthenticationMethodProperty = VMSAuthenticationMethod.XProtectBasicUser).Start())
            {
                Assert.True(TestHost.WaitUntil(() => run.Log.Contains("Retrying login to Management Server")), run.Log);
                System.Threading.Thread.Sleep(2500);
                // Across 2.5 seconds of retries, the missing username is logged only once.
                Assert.Single(run.Log.Split('\n'), line => line.Contains("No settings found for VMS username"));
                Assert.DoesNotContain("Logged in to Management Server.", run.Log);
            }
        }

        [Fact]
        public void SettingsAreBackedUpUsedWhenTheVmsHasNoneAndQueuedUpToTheVmsQueueSize()
        {
            var settings = RunningService.Settings($"http://127.0.0.1:{TestHost.FreePort()}");
            using (var run = new ServiceRun(RunningService.Vms(1, settings)))
            {
                // The VMS configuration cannot be read at the first login: the processors start once it can.
                File.WriteAllText(run.VmsFile, "<vms>");
                run.Start();
                // Login succeeds, but reading '<vms>' throws an XmlException, so no processor
                // starts yet.
                Assert.True(TestHost.WaitUntil(() => run.Log.Contains("Logged in to Management Server.") && run.Log.Contains("XmlException")), run.Log);
                run.WriteVms(RunningService.Vms(1, settings));
                // Once valid content is written, the processor for the server starts exactly once.
                Assert.True(TestHost.WaitUntil(() => Processor(run, "Started", settings.AeroIP) == 1), run.Log);
                // The settings read from the VMS are saved in SelviRioConfigurationBackup.xml
                // under the run's program data folder.
                Assert.Contains(settings.AeroIP, File.ReadAllText(Path.Combine(run.Folder, Utils.ProgDataFolder, "SelviRioConfigurationBackup.xml")));
                Assert.True(run.Stop(), run.Log);

                // Restart with a VMS holding no SelviRio items: the processor starts a second time
                // from the backup.
                run.WriteVms(RunningService.Vms(1));
                run.Start();
                Assert.True(TestHost.WaitUntil(() => Processor(run, "Started", settings.AeroIP) == 2), run.Log);
                Assert.Contains("Loading SelviRio settings from the local backup", run.Log);

                // No zone mapping: the first event stays queued, and the second finds the queue full.
                var client = new HttpClient();
                // Queue size is 1 here and zone 3 has no mapping, so the second of these two posts
                // finds the queue full.
                for (var i = 0; i < 2; i++)
                    client.PostAsync($"http://127.0.0.1:{run.ApiPort}/api/events/", new StringContent("{\"EventName\":\"Stuck\",\"EventType\":\"Alarm\",\"LeafZoneId\":[3]}")).Wait();
                Assert.Contains("was NOT queued for processing due to full queue", run.Log);
            }
        }

        [Fact]
        public void EventFromAHostThatIsOnlyPartOfAServerAddressIsDropped()
        {
            using (var run = new ServiceRun(RunningService.Vms(10, RunningService.Settings($"http://127.0.0.10:{TestHost.FreePort()}"))).Start())
            {
                Assert.True(TestHost.WaitUntil(() => run.Log.Contains("Started event processor")), run.Log);
                new HttpClient().PostAsync($"http://127.0.0.1:{run.ApiPort}/api/events/", new StringContent("{\"EventName\":\"Panic\",\"EventType\":\"Alarm\",\"LeafZoneId\":[7]}")).Wait();
                Assert.Contains("Received event Alarm from an unknown SelviRio server 127.0.0.1. The event was dropped.", run.Log);
            }
        }

        [Fact]
        public void ConfigurationChangeReloadsSettingsAndRefreshesProcessors()
        {
            var kept = RunningService.Settings($"http://127.0.0.1:{TestHost.FreePort()}");
            var removed = RunningService.Settings($"http://127.0.0.1:{TestHost.FreePort()}");
            var added = RunningService.Settings($"http://127.0.0.1:{TestHost.FreePort()}");
            using (var run = new ServiceRun(RunningService.Vms(10, kept, removed)).Start())
            {
                // The wait also covers 'Communication Connected' so the service can receive the
                // indication delivered below.
                Assert.True(TestHost.WaitUntil(() => Processor(run, "Started", removed.AeroIP) == 1 && run.Log.Contains("Communication Connected")), run.Log);
                // The new VMS content swaps the removed server for the added one; the change
                // indication for the SelviRio kind makes the service reload it.
                run.WriteVms(RunningService.Vms(10, kept, added));
                run.Deliver(new JObject { ["MessageId"] = "Server.ConfigurationChangedIndication", ["RelatedKind"] = TestHost.SelviRioKind });
                Assert.True(TestHost.WaitUntil(() => Processor(run, "Removed", removed.AeroIP) == 1 && Processor(run, "Started", added.AeroIP) == 1), run.Log);
                // The kept server's processor is left running through the reload.
                Assert.Equal(0, Processor(run, "Removed", kept.AeroIP));
            }
        }

        [Fact]
        public void StoppingEndsTheLoopsAndTheProcessors()
        {
            var settings = RunningService.Settings($"http://127.0.0.1:{TestHost.FreePort()}");
            using (var run = new ServiceRun(RunningService.Vms(10, settings)).Start())
            {
                Assert.True(TestHost.WaitUntil(() => Processor(run, "Started", settings.AeroIP) == 1), run.Log);
                // Stop must succeed, and afterwards the log must show the processor stopped
                // exactly once and the main background service stopped.
                Assert.True(run.Stop(), run.Log);
                Assert.Equal(1, Processor(run, "Stopped", settings.AeroIP));
                Assert.Contains("Main Background Service stopped!", run.Log);
            }
        }
    }
}
