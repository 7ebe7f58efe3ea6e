using System;
using System.ComponentModel;
using System.IO;
using SelviRio.Common;
using SelviRio.Common.Comms;
using Xunit;

namespace SelviRio.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// Round-trips a full settings object and checks that only the credentials are dropped.
        /// </summary>
        [Fact]
        public void SettingsRoundTripLeavesTheCredentialsOut()
        {
            var settings = new SelviRioSettings { ItemId = Guid.NewGuid(), AeroIP = "https://tracking:8443", AeroUsername = "user", AeroPassword = "secret" };
            var rule = new EventMappingRule { Name = "Rule", IsActive = true };
            rule.Conditions.ZonesCondition.Zones.Add(new SelviRioZoneDto { Id = 7, Name = "Hall" });
            rule.XProtectEvents.Add(new XProtectEvent { Id = "e1", Name = "Event", IsUserDefined = true });
            settings.EventMappingRules.Add(rule);

            var read = SelviRioSettings.Deserialize(SelviRioSettings.Serialize(settings));

            Assert.Equal(settings.AeroIP, read.AeroIP);
            Assert.Equal(7, read.EventMappingRules[0].Conditions.ZonesCondition.Zones[0].Id);
            Assert.True(read.EventMappingRules[0].XProtectEvents[0].IsUserDefined);
            // The credentials are not written out, so they come back as empty strings, not null.
            Assert.Equal(string.Empty, read.AeroUsername);
            Assert.Equal(string.Empty, read.AeroPassword);
            // Text that is not settings XML gives null rather than an exception.
            Assert.Null(SelviRioSettings.Deserialize("<not settings"));
        }

        [Fact]
        public void CommandsDeserializeOnlyToTheAllowedTypes()
        {
            var json = Command.Serialize(new DiagnosticsEventProcessingFailedCommand { AeroIP = "a", ErrorMessage = "failed" });

            Assert.Equal("failed", ((DiagnosticsEventProcessingFailedCommand)Command.Deserialize(json, typeof(DiagnosticsEventProcessingFailedCommand))).ErrorMessage);
            // Well-formed JSON still gives null when the target type is not one of the accepted
            // command types.
            Assert.Null(Command.Deserialize(json, typeof(SelviRioSettings)));
        }

        [Fact]
        public void ConfigurationStoresThePasswordEncryptedForTheServiceSide()
        {
            var service = new ServiceConfigurationManager();
            var path = service.ConfigPath;
            // The test writes the real config file, so its earlier content is kept and put back in
            // finally.
            var saved = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                service.LoadConfig(true);
                // A clone, so the changes don't reach service.Config before SaveConfig; the next
                // assert shows the saved object becomes the current one.
                var config = (SelviRioIntegrationServiceConfiguration)service.Config.Clone();
                config.VMSBasicPassword = "p@ss word";
                config.APIPort = 9191;
                Assert.True(service.SaveConfig(config, true));
                Assert.Same(config, service.Config);

                Assert.DoesNotContain("p@ss word", File.ReadAllText(path));
                service.LoadConfig(true);
                Assert.Equal("p@ss word", service.Config.VMSBasicPassword);
                var tray = new ServiceConfigurationManager();
                tray.LoadConfig();
                Assert.Equal(9191, tray.Config.APIPort);
                // Without the service-side flag the port is read as stored but the password is not
                // decrypted.
                Assert.NotEqual("p@ss word", tray.Config.VMSBasicPassword);
            }
            finally
            {
                if (saved == null) File.Delete(path); else File.WriteAllText(path, saved);
            }
        }

        [Fact]
        public void AuthenticationMethodShowsAndReadsItsDisplayName()
        {
            var converter = TypeDescriptor.GetConverter(typeof(VMSAuthenticationMethod));

            Assert.Equal("XProtect Basic User", converter.ConvertToString(VMSAuthenticationMethod.XProtectBasicUser));
            Assert.Equal(VMSAuthenticationMethod.WindowsAuthentication, converter.ConvertFromString("Windows Authentication"));
            Assert.Equal("Management server IP", TypeDescriptor.GetProperties(typeof(SelviRioIntegrationServiceConfiguration))["VMSIP"].DisplayName);
        }

        [Theory]
        [InlineData("1st/floor:a&b<c>\"'")]
        [InlineData("plain")]
        public void XmlEscapingRoundTrips(string text)
        {
            var escaped = Utils.EscapeStringForXml(text);

            Assert.DoesNotContain("/", escaped);
            // Only the first character of the escaped text may be a colon.
            Assert.DoesNotContain(":", escaped.Substring(1));
            Assert.Equal(text, Utils.UnescapeStringFromXml(escaped));
        }

        [Fact]
        public void AreaBytesSetOneBitPerAreaMostSignificantFirst()
        {
            // Area n sets bit 7 - (n-1)%8 of byte (n-1)/8, and the array is only as long as
            // needed: area 9 gives two bytes, the second 0x80.
            Assert.Equal(new byte[] { 0x80 }, Utils.GetAreaBytes(1));
            Assert.Equal(new byte[] { 0x01 }, Utils.GetAreaBytes(8));
            Assert.Equal(new byte[] { 0x00, 0x80 }, Utils.GetAreaBytes(9));
            // Areas run from 1 to 128. Assert.Throws requires exactly Exception, so throwing a
            // subclass would fail these lines.
            Assert.Throws<Exception>(() => Utils.GetAreaBytes(0));
            Assert.Throws<Exception>(() => Utils.GetAreaBytes(129));
        }

        [Fact]
        public void RightsStringRoundTripsAndKeepsUnknownKeys()
        {
            var rights = new Utils.Rights();
            rights.rights[Utils.Rights.Ack] = true;

            // The format is key:value#; a key the class does not define is still kept.
            var read = new Utils.Rights().InitFromString(rights.GetRightsString() + "Custom:True#");

            Assert.True(read.rights[Utils.Rights.Ack]);
            Assert.False(read.rights[Utils.Rights.Arm]);
            Assert.True(read.rights["Custom"]);
        }

        [Fact]
        public void DatesParseInTheKnownFormatsAndOtherwiseFallBackToNow()
        {
            // 01/03/24 reads day first, as 1 March 2024.
            Assert.Equal(new DateTime(2024, 3, 1, 14, 5, 0), DateTimeParser.ParseDateTimeOrDefaultToNow("01/03/24 2:05:00 PM"));
            Assert.Equal(new DateTime(2024, 3, 1, 14, 5, 0), DateTimeParser.ParseDateTimeOrDefaultToNow("2024-03-01 14:05"));
            // Unparseable text gives the local current time, checked within one minute.
            Assert.InRange(DateTimeParser.ParseDateTimeOrDefaultToNow("yesterday"), DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void OtherPublicHelpers()
        {
            // The first underscore becomes :// and the next one a colon.
            Assert.Equal("https://host:443", Utils.ReplaceUnderscores("https_host_443"));
            Assert.Equal("01 02 FF", Utils.ByteArrayToString(Utils.CombineArrays(new byte[] { 1 }, new byte[] { 2, 255 })));
            // Takes the two bytes starting at index 1.
            Assert.Equal("02 FF", Utils.ByteArrayToString(new byte[] { 1, 2, 255 }, 2, 1));
            Assert.Equal("ab", Utils.RemoveIllegalCharactersFromString("a\0b"));
            // Equal prefixes: the shorter sequence sorts first.
            Assert.True(new Utils.EnumerableComparer<int>().Compare(new[] { 1, 2 }, new[] { 1, 2, 3 }) < 0);
            Assert.Equal(12, Utils.CompareUtil.Convert("12"));
        }
    }
}
