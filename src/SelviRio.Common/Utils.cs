/*
 * Holds static helpers for a VideoOS.Platform plugin: folder resolution, XML-safe name escaping
 * and its inverse, comparers, area bitmask bytes, and parsing of values stored in item properties.
 * The service-related folders depend on one chain. GetServiceFolderPath asks WMI for the service's
 * executable path, DriveLetter takes that path's first character and caches it in _driveLetter,
 * and ProgDataFolder and ProgDataFolderService swap that letter into the common application data
 * path. Rights serializes per-user permission flags to and from "Key:True#" strings, and
 * GetUserRights rebuilds them from numbered item properties.
 */
using VideoOS.Platform;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Security.Principal;
using System.Linq;
using System.Management;
using VideoOS.Platform.Messaging;
using System.Reflection;

namespace SelviRio.Common
{
    public static class Utils
    {
        
        /// <summary>
        /// Stays null until DriveLetter is first read, then holds the computed letter, or the "C"
        /// fallback, for the rest of the process.
        /// </summary>
        private static string _driveLetter = null;
        public static string ServiceName = "SelviRio Service";
        public static string CompanyName = "Calbevia";
        public static string AppFriendlyName = "SelviRio";

        /// <summary>
        /// Looks up the Win32_Service WMI object whose Name equals ServiceName and returns its
        /// PathName with quotes removed. Any failure, including a service that is not installed,
        /// returns null instead of throwing.
        /// </summary>
        public static string GetServiceFolderPath()
        {
            try
            {
                using (ManagementObject managementObject = new ManagementObject("Win32_Service.Name='" + ServiceName + "'"))
                {
                    managementObject.Get();
                    // PathName is quoted when it contains spaces; removing the quotes leaves the
                    // drive letter as the first character, which DriveLetter depends on.
                    return managementObject["PathName"].ToString().Replace("\"", string.Empty);
                }
            } catch
            {
                return null;
            }
        }

        /// <summary>
        /// Always ends in a "SelviRio" subfolder of local app data; the fallback to the bare
        /// company path only applies if AppFriendlyName is made blank.
        /// </summary>
        public static string AppDataFolder
        {
            get
            {
                string companypath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelviRio");
                string path = "";
                path += AppFriendlyName;
                if (!String.IsNullOrWhiteSpace(path))
                {
                    return Path.Combine(companypath, path);
                }

                return companypath;
            }
        }

        /// <summary>
        /// Inside the platform, the subfolder is chosen by environment type: "SC", "ES" or "MC".
        /// Any other environment type leaves it empty, so Path.Combine returns the bare
        /// "SelviRioPlugin" folder. Without an EnvironmentManager instance, the executing
        /// assembly's name is used instead.
        /// </summary>
        public static string DataFolder
        {
            get
            {
                string companyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelviRioPlugin");
                string path = "";
                if (EnvironmentManager.Instance != null)
                {
                    if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.SmartClient)
                    {
                        path += "SC";
                    }
                    else if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Service)
                    {
                        path += "ES";
                    }
                    else if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Administration)
                    {
                        path += "MC";
                    }
                }
                else
                {
                    path += Assembly.GetExecutingAssembly().GetName().Name;
                }
                return Path.Combine(companyPath, path);
            }
        }

        public static string DriveLetter
        {
            get
            {
                if (_driveLetter != null) return _driveLetter;
                try
                {
                    // If GetServiceFolderPath returned null, FirstOrDefault throws on the null
                    // source, and the catch below stores "C".
                    _driveLetter = GetServiceFolderPath().FirstOrDefault().ToString();
                }
                catch
                {
                    _driveLetter = "C";
                }
                return _driveLetter;
            }
        }

        /// <summary>
        /// Swaps the drive letter of the common app data path for the service's drive. For example,
        /// "C:\ProgramData\Calbevia\SelviRio" becomes "D:\ProgramData\Calbevia\SelviRio" when the
        /// service runs from D.
        /// </summary>
        public static string ProgDataFolder
        {
            get
            {
                var companyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CompanyName);
                var folderPath = Path.Combine(companyPath, AppFriendlyName);
                // Substring(1) drops only the original drive letter and keeps ":\..." intact, so
                // this relies on the special folder starting with a single-letter drive.
                return DriveLetter + folderPath.Substring(1);
            }
        }

        /// <summary>
        /// Built the same way as ProgDataFolder, but with ServiceName, which contains a space, as
        /// the last folder instead of AppFriendlyName.
        /// </summary>
        public static string ProgDataFolderService
        {
            get
            {
                var companyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CompanyName);
                var folderPath = Path.Combine(companyPath, ServiceName);
                return DriveLetter + folderPath.Substring(1);
            }
        }

        public static string EscapeStringForXml(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            // Detect if first character is a number before escaping.
            bool firstCharIsNumber = char.IsDigit(input[0]);

            // Escape reserved XML characters. This does not cover characters from UTF-16, for example, &#x19, or similar.
            string escapedString = System.Security.SecurityElement.Escape(input);

            // Create a string builder to handle the replacement of special characters.
            StringBuilder result = new StringBuilder();
            foreach (char charInInput in escapedString)
            {
                // This runs after Escape, so the '&' in "&#47;" and "&#58;" is not escaped a
                // second time. Ampersands from the input have already become "&amp;".
                switch (charInInput)
                {
                    case '/':
                        result.Append("&#47;"); // Replace '/' with "&#47;"
                        break;

                    case ':':
                        result.Append("&#58;"); // Replace ':' with "&#58;"
                        break;

                    default:
                        result.Append(charInInput); // Append the character as is
                        break;
                }
            }

            // If the first character is a number, prepend "_\\u" followed by the Unicode value of the character
            if (firstCharIsNumber)
            {
                // "X4" always gives four hex digits because a char is at most FFFF. ASCII digits
                // give 0030 to 0039, and char.IsDigit also accepts other Unicode decimal digits.
                result.Insert(0, "_\\u" + ((int)input[0]).ToString("X4"));
            }

            return result.ToString();
        }

        // Converts an escaped string back to its original form
        public static string UnescapeStringFromXml(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            // check if the string starts with "_\\u" and skip the prefix if it does
            if (input.StartsWith("_\\u"))
            {
                int codePoint = Int32.Parse(input.Substring(1, 6).Substring(2), System.Globalization.NumberStyles.HexNumber);
                input = input.Substring(7); // Remove the "_\\uXXXX" part

            }

            // Replace back the escaped XML characters to their original values
            input = System.Text.RegularExpressions.Regex.Replace(input, "&quot;", "\"");
            input = System.Text.RegularExpressions.Regex.Replace(input, "&apos;", "'");
            input = System.Text.RegularExpressions.Regex.Replace(input, "&lt;", "<");
            input = System.Text.RegularExpressions.Regex.Replace(input, "&gt;", ">");

            // Now replace the escaped URL characters back
            input = System.Text.RegularExpressions.Regex.Replace(input, "&#58;", ":"); // Replace '&#58;' with ':'
            input = System.Text.RegularExpressions.Regex.Replace(input, "&#47;", "/");

            // "&amp;" is replaced last of all. This way a literal "&amp;lt;" becomes "&lt;"
            // rather than "<", and a literal "&amp;#58;" becomes "&#58;" rather than ":".
            input = System.Text.RegularExpressions.Regex.Replace(input, "&amp;", "&");

            return input;
        }


        public class CompareUtil
        {
            /// <summary>
            /// Returns a boxed int when the text parses as one and otherwise the string itself. For
            /// example, "42" gives 42, "4x" gives "4x", and null makes int.Parse throw, so null is
            /// returned.
            /// </summary>
            public static Func<string, object> Convert = str =>
            {
                try
                {
                    return int.Parse(str);
                }
                catch
                {
                    return str;
                }
            };
        }
        public class EnumerableComparer<T> : IComparer<IEnumerable<T>>
        {
            private IComparer<T> comp;

            public EnumerableComparer() : this(Comparer<T>.Default) { }

            public EnumerableComparer(IComparer<T> comparer)
            {
                comp = comparer;
            }

            /// <summary>
            /// Compares the two sequences element by element with the supplied comparer, and the
            /// first nonzero result decides. When one sequence is a prefix of the other, the
            /// shorter one sorts first: [1,2] against [1,2,3] gives -1. Two empty sequences compare
            /// equal, and a null sequence throws on GetEnumerator.
            /// </summary>
            public int Compare(IEnumerable<T> x, IEnumerable<T> y)
            {
                using (var leftE = x.GetEnumerator())
                using (var rightE = y.GetEnumerator())
                    while (true)
                    {
                        bool left = leftE.MoveNext(), right = rightE.MoveNext();
                        // The non-short-circuit '|' is harmless here because both MoveNext calls
                        // have already run on the previous line.
                        if (!(left | right))
                            return 0;
                        if (!left)
                            return -1;
                        if (!right)
                            return 1;
                        var leftCurrent = leftE.Current;
                        var rightCurrent = rightE.Current;

                        int cmp = comp.Compare(leftCurrent, rightCurrent);

                        if (cmp != 0)
                            return cmp;
                    }
            }
        }
        public static string ReplaceUnderscores(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            // Find the first underscore
            int firstUnderscoreIndex = input.IndexOf('_');
            if (firstUnderscoreIndex == -1) // No underscore found
                return input;

            // Replace the first underscore with "://"
            string result = input.Substring(0, firstUnderscoreIndex) + "://" + input.Substring(firstUnderscoreIndex + 1);

            // Find the next underscore, but before that port specifier (e.g., _:443)
            int secondUnderscoreIndex = result.IndexOf('_', firstUnderscoreIndex + 3);
            if (secondUnderscoreIndex == -1) // No more underscores
                return result;

            // Replace the second underscore with ":"
            result = result.Substring(0, secondUnderscoreIndex) + ":" + result.Substring(secondUnderscoreIndex + 1);
             
            return result;
        }
        /// <summary>
        /// This is a lazy iterator, so the lookups run only while the result is enumerated. A null
        /// list yields an empty sequence.
        /// </summary>
        internal static IEnumerable<Item> GetCameras(List<Guid> CamIds)
        {
            if (CamIds != null) foreach (var cid in CamIds) yield return Configuration.Instance.GetItem(cid, Kind.Camera);
        }

        internal static IEnumerable<Item> GetEvents(List<Guid> EventIds)
        {
            if (EventIds != null) foreach (var eid in EventIds) yield return Configuration.Instance.GetItem(eid, Kind.TriggerEvent);
        }

        /// <summary>
        /// The total length is summed first so the result is allocated once, then each array is
        /// block-copied at a running offset. A null element throws.
        /// </summary>
        public static byte[] CombineArrays(params byte[][] arrays)
        {
            byte[] rv = new byte[arrays.Sum(a => a.Length)];
            int offset = 0;
            foreach (byte[] array in arrays)
            {
                System.Buffer.BlockCopy(array, 0, rv, offset, array.Length);
                offset += array.Length;
            }
            return rv;
        }



        public enum PointState
        {
            Normal,
            Alarm,
            Bypassed,
            Disabled
        }


        /// <summary>
        /// Builds a big-endian bitmask of ceil(n/8) bytes, with area n's bit in the last byte. Area
        /// 10: shiftBy 2 and extrabytes 1 give [0x00, 0x40]. Area 8: shiftBy 0 becomes 8 and
        /// extrabytes becomes 0, giving [0x01]. Area 128 gives 15 zero bytes followed by 0x01, so
        /// 16 bytes in all.
        /// </summary>
        public static byte[] GetAreaBytes(ushort areaNb)
        {
            if (areaNb == 0) throw new Exception("0 not allowed!");
            if (areaNb > 128) throw new Exception("> 128 not allowed!");

            List<byte> areaBytes = new List<byte>();
            int shiftBy = areaNb%8;
            int extrabytes = areaNb/8;
            // A multiple of 8 belongs to the lowest bit of its own byte rather than to a bit of
            // the next byte, so shiftBy becomes 8 and one fewer leading byte is added.
            if (shiftBy == 0)
            {
                shiftBy = 8;
                --extrabytes;
            }

            for (var i = 0; i < extrabytes; i++)
            {
                areaBytes.Insert(0, 0);
            }

            var areabyte = GetAreaByte((ushort)shiftBy);
            areaBytes.Add((byte)areabyte);

            return areaBytes.ToArray();
        }

        /// <summary>
        /// Numbers bits from the most significant end: 1 gives 0x80 and 8 gives 0x01. An input of 0
        /// would give 0x100, which does not fit a byte; GetAreaBytes only passes values from 1 to
        /// 8.
        /// </summary>
        public static int GetAreaByte(ushort areaNb)
        {
            if (areaNb > 8) throw new Exception(">8 not allowed!");
            return 0x1 << (8 - areaNb);
        }

        public static string RemoveIllegalCharactersFromString(string text)
        {
            // Removes every NUL character. Convert here is System.Convert, not the CompareUtil
            // field, and null text throws.
            return text.Replace(Convert.ToChar(0).ToString(), string.Empty);
        }

        internal static int GetTrialDaysLeft()
        {
            return 100000;
        }
        /// <summary>
        /// Sends a TriggerCommand message addressed to the event item's FQID. Any failure,
        /// including an id with no matching item, is only logged, so the caller gets no indication
        /// of it.
        /// </summary>
        public static void TriggerUserDefinedEvent(Guid eventId)
        {
            try
            {
                var eventInvocationMessage = new Message(MessageId.Control.TriggerCommand);
                var eventItem = Configuration.Instance.GetItem(eventId, Kind.TriggerEvent);
                EnvironmentManager.Instance.SendMessage(eventInvocationMessage, eventItem.FQID);
                Logger.Log(string.Format("Triggered user defined event!: {0}", eventItem.Name));
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
        }

        /// <summary>
        /// The substring checks are case-sensitive and run in a fixed order, and the first match
        /// wins. For example, "PANIC_OUTPUT" maps to Error, not Stop. An unmatched type gets the
        /// Stop icon, and a null type throws.
        /// </summary>
        internal static string GetIconIndexFromType(string type)
        {
            if (type.Contains("BATTERY")) return ((int)IconIndex.Settings).ToString();
            if (type.Contains("PANIC")) return ((int)IconIndex.Error).ToString();
            if (type.Contains("OUTPUT")) return ((int)IconIndex.Stop).ToString();
            if (type.Contains("FIREDETECTOR")) return ((int)IconIndex.SaveIncident).ToString();
            if (type.Contains("CONTACT")) return ((int)IconIndex.SetupTabview).ToString();
            if (type.Contains("PIR")) return ((int)IconIndex.Exclamation).ToString();
            if (type.Contains("SEISMIC")) return ((int)IconIndex.Restart).ToString();
            if (type.Contains("GLASSBREAK")) return ((int)IconIndex.ExportPreview).ToString();
            if (type.Contains("MCP")) return ((int)IconIndex.Refresh).ToString();
            return ((int)IconIndex.Stop).ToString();
        }

        internal static string GetIconIndexFromName(string name)
        {
            if (name.StartsWith("CP")) return ((int)IconIndex.SetupTabview).ToString();
            if (name.StartsWith("CM")) return ((int)IconIndex.Folder).ToString();
            return ((int)IconIndex.Stop).ToString();
        }
        /// <summary>
        /// Produces uppercase hex pairs separated by spaces; for example, {0x0A, 0xFF} gives "0A
        /// FF".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            return BitConverter.ToString(ba).Replace("-", " ");
        }

        public static string ByteArrayToString(byte[] ba, int length, int startIndex = 0)
        {
            // When the array holds at least length bytes, length bytes are taken from startIndex:
            // a 10-byte array with length 4 and start 2 formats bytes 2 to 5. Array.Copy throws if
            // startIndex + length runs past the end. A shorter array is formatted whole.
            if (ba.Length >= length)
            {
                var reduced = new byte[length];
                Array.Copy(ba, startIndex, reduced, 0, length);
                return ByteArrayToString(reduced);
            }
            else
            {
                return ByteArrayToString(ba);
            }

        }
        /// <summary>
        /// Reads the comma-separated GUIDs in the "RelatedFQID" property and resolves each one as a
        /// camera. Unparseable or failing entries are skipped by the empty catch, folder items are
        /// excluded, and duplicates by ObjectId are dropped. A missing property gives an empty
        /// list.
        /// </summary>
        internal static List<Item> ExtractRelatedCameras(Item item)
        {
            var cams = new List<Item>();
            if (item.Properties.ContainsKey("RelatedFQID"))
            {
                var rcams = item.Properties["RelatedFQID"].Split(',');
                if (rcams != null)
                    foreach (var rcam in rcams)
                    {
                        try
                        {
                            var cam = Configuration.Instance.GetItem(Guid.Parse(rcam), Kind.Camera);
                            if (cam != null && cam.FQID.FolderType == FolderType.No && !cams.Any(x => x.FQID.ObjectId == cam.FQID.ObjectId))
                                cams.Add(cam);

                        }
                        catch
                        {
                        }
                    }
            }
            return cams;
        }

        internal static string GetAlarmSystemGuid(Item i)
        {
            if (i == null) return null;
            if (i.Properties.ContainsKey("AlarmSystemGuid"))
                return i.Properties["AlarmSystemGuid"];

            return null;
        }

        internal static void AckHandler(Item item)
        {
            try
            {
                Logger.Log("Acknowledging");
                if (item.Properties.ContainsKey("SSID"))
                {
                    var result = item.Properties["SSID"];
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
        }

        internal static void SilenceHandler(Item item)
        {
            try
            {
                if (item.Properties.ContainsKey("SSID"))
                {
                    var result = item.Properties["SSID"];
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
        }

        /// <summary>
        /// Returns null when no exception occurs, and the exception text otherwise.
        /// </summary>
        internal static string EnableHandler(Item item)
        {
            try
            {
                if (item.Properties.ContainsKey("SSID"))
                {
                    var result = item.Properties["SSID"];
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                return ex.ToString();
            }
        }

        internal static string DisableCommandHandler(Item item)
        {
            try
            {
                if (item.Properties.ContainsKey("SSID"))
                {
                    var result = item.Properties["SSID"];
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                return ex.ToString();
            }
        }

        internal static string ActivateCommandHandler(Item device)
        {
            try
            {
                if (device.Properties.ContainsKey("SSID"))
                {
                    var assetId = device.Properties["SSID"];
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                return ex.ToString();
            }
        }

        internal static string DeactivateHandler(Item device)
        {
            try
            {
                if (device.Properties.ContainsKey("SSID"))
                {
                    var assetId = device.Properties["SSID"];
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                return ex.ToString();
            }

        }

        /// <summary>
        /// Holds one flag per permission. The nine keys start out false, and the set is serialized
        /// as "Key:True#Key:False#". Keys must not contain ':' or '#', because InitFromString
        /// splits on those characters.
        /// </summary>
        internal class Rights
        {
            public static readonly string Arm = "Arm";
            public static readonly string Disarm = "Disarm";
            public static readonly string Ack = "Acknowledge";
            public static readonly string Silence = "Silence";
            public static readonly string Clear = "Clear";
            public static readonly string Bypass = "Bypass";
            public static readonly string UnBypass = "Unbypass";
            public static readonly string ActivateOutput = "Activate ouput";
            public static readonly string DeactivateOutput = "Deactivate output";

            public Dictionary<string, bool> rights = new Dictionary<string, bool>();

            public Rights()
            {
                rights.Add(Arm, false);
                rights.Add(Disarm, false);
                rights.Add(Ack, false);
                rights.Add(Silence, false);
                rights.Add(Clear, false);
                rights.Add(Bypass, false);
                rights.Add(UnBypass, false);
                rights.Add(ActivateOutput, false);
                rights.Add(DeactivateOutput, false);
            }

            /// <summary>
            /// The copied dictionary holds plain bools, so changing the clone leaves this instance
            /// untouched.
            /// </summary>
            public Rights Clone()
            {
                return new Rights { rights = new Dictionary<string, bool>(rights) };
            }

            /// <summary>
            /// Entries are written in the dictionary's enumeration order, each ending with '#', so
            /// the string has a trailing separator, for example "Arm:True#Disarm:False#...".
            /// </summary>
            public string GetRightsString()
            {
                var rightsString = string.Empty;
                foreach (var right in rights)
                {
                    rightsString += right.Key + ":" + (right.Value ? "True" : "False") + "#";
                }
                return rightsString;
            }
            /// <summary>
            /// Overwrites existing keys and adds unknown ones. Keys missing from the string keep
            /// their current values, which are false on a fresh instance. Any value other than
            /// exactly "True" becomes false, an entry without ':' throws, and the method returns
            /// this so it can be chained after the constructor.
            /// </summary>
            public Rights InitFromString(string rights)
            {
                foreach (var rstring in rights.Split(new string[] { "#" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = rstring.Split(':');
                    this.rights[kv[0]] = kv[1] == "True" ? true : false;
                }
                return this;
            }
        }

        /// <summary>
        /// Reads "UserRights0", "UserRights1" and so on, each holding "sid%rightsString", and stops
        /// at the first missing index, so entries after a gap are never read. Malformed entries,
        /// and SIDs that fail to translate when names is true, are skipped because the catch still
        /// advances i. For a duplicate user, the first entry is kept.
        /// </summary>
        internal static Dictionary<string, Rights> GetUserRights(Item item, bool names = false)
        {
            var userRightDic = new Dictionary<string, Rights>();

            int i = 0;
            while (item.Properties.ContainsKey("UserRights" + i))
            {
                try
                {
                    var userRights = item.Properties["UserRights" + i].Split('%');
                    var userSid = userRights[0];
                    if (names)
                        userSid = GetUserFromSid(userSid);
                    var rightsString = userRights[1];
                    if (!userRightDic.ContainsKey(userSid))
                        userRightDic.Add(userSid, new Rights().InitFromString(rightsString));
                    i++;
                }
                catch
                {
                    i++;
                }
            }
            return userRightDic;
        }

        /// <summary>
        /// SecurityIdentifier throws on malformed text, and Translate throws when the SID has no
        /// mapped account; GetUserRights relies on those exceptions to skip the entry.
        /// </summary>
        internal static string GetUserFromSid(string sid)
        {
            return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).ToString();
        }

        internal static string CorrectAccents(string input)
        {

            // Encodes the text with Windows-1252 and decodes the bytes as UTF-8. This turns text
            // that was UTF-8 misread as 1252, such as "Ã©", back into "é", but it alters text that
            // was already correct.
            byte[] encodedBytes = Encoding.GetEncoding(1252).GetBytes(input);
            return Encoding.UTF8.GetString(encodedBytes);

        }
    }
}
