// Stand-in for the VMS's login (VideoOS.Platform.Login, .SDK, .SDK.Platform): a Basic login must
// match a <user name="..." password="..."/> of the VMS file; Windows (Negotiate) logins pass.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using VideoOS.Platform.SDK.Platform;

namespace VideoOS.Platform.Login
{
    public static class Util
    {
        public static CredentialCache BuildCredentialCache(Uri uri, string username, string password, string authenticationType)
        {
            var cache = new CredentialCache();
            cache.Add(uri, authenticationType, new NetworkCredential(username, password));
            return cache;
        }
    }
}

namespace VideoOS.Platform.SDK
{
    public static class Environment
    {
        private static readonly Dictionary<Uri, CredentialCache> servers = new Dictionary<Uri, CredentialCache>();

        /// <summary>
        /// secureOnly and masterOnly are ignored here, whereas the MIP SDK acts on both; the login
        /// only checks the VMS file.
        /// </summary>
        public static void AddServer(bool secureOnly, Uri uri, CredentialCache credentials, bool masterOnly) => servers[uri] = credentials;

        public static void RemoveServer(Uri uri) => servers.Remove(uri);

        public static void Login(Uri uri, Guid integrationId, string integrationName, string version, string manufacturer, bool masterOnly)
        {
            if (!File.Exists(Vms.FilePath))
                throw new ServerNotFoundMIPException($"No VMS file at {Path.GetFullPath(Vms.FilePath)}.");
            var basic = servers[uri].GetCredential(uri, "Basic");
            if (basic != null && !XDocument.Load(Vms.FilePath).Root.Elements("user").Any(u => (string)u.Attribute("name") == basic.UserName && (string)u.Attribute("password") == basic.Password))
                throw new InvalidCredentialsMIPException($"Unknown user {basic.UserName} or wrong password.");
            EnvironmentManager.Instance.MasterSite = new FQID { ServerId = new ServerId { ServerHostname = uri.Host, Serverport = uri.Port, ServerScheme = uri.Scheme, ServerType = "XP" } };
            EnvironmentManager.Instance.ApplicationLoggedOn = true;
        }
    }
}

namespace VideoOS.Platform.SDK.Platform
{
    public class MIPException : Exception
    {
        public MIPException(string message) : base(message) { }
    }

    public class ServerNotFoundMIPException : MIPException
    {
        public ServerNotFoundMIPException(string message) : base(message) { }
    }

    public class InvalidCredentialsMIPException : MIPException
    {
        public InvalidCredentialsMIPException(string message) : base(message) { }
    }

    public class NotAuthorizedMIPException : MIPException
    {
        public NotAuthorizedMIPException(string message) : base(message) { }
    }

    public class ChangePasswordMIPException : MIPException
    {
        public ChangePasswordMIPException(string message) : base(message) { }
    }
}
