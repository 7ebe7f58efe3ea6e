/*
 * Handles a POST to "/password/" that replaces the VMS basic user password in the service
 * configuration. The request must come from the IPv6 loopback address. The raw request body is
 * decoded as the new password, stored on the shared configuration object, and then saved. The
 * result of the save picks the status code.
 */
using SelviRio.Common;
using Nancy;
using System;
using System.IO;
using System.Text;

namespace SelviRio.Service.Api
{
    public class EncryptionModule : NancyModule
    {
        public EncryptionModule() : base("/")
        {
            // The route is "/password/" under the module base "/", with no extra route condition
            // and the route name given as the last argument.
            Post<Response>("/password/", (parameters) => PostPassword(parameters), null, "SaveCalbeviaBasicUserPassword");
        }

        private Response PostPassword(dynamic requestData)
        {
            try
            {
                Logger.Log($"Received VMS basic user password change request from {Request.UserHostAddress}.", false, Logger.LogLevel.Default, 0, "INIT");
                // Any address other than "::1" gets 400 before the body is read, so remote callers
                // cannot change the password.
                if (Request.UserHostAddress != "::1")
                    return HttpStatusCode.BadRequest;
                Stream requestBody = Request.Body;
                int length = (int)requestBody.Length;
                byte[] buffer = new byte[length];
                requestBody.Read(buffer, 0, length);
                // The whole body becomes the password as-is. There is no trimming or JSON parsing,
                // so a trailing newline sent by the client becomes part of the value.
                string value = Encoding.Default.GetString(buffer);
                SelviRioMainBackgroundService.Instance.ConfigurationManager.Config.VMSBasicPassword = value;
                // The in-memory config already holds the new value at this point, so it stays
                // changed even when SaveConfig returns false and the caller gets 500.
                bool saved = SelviRioMainBackgroundService.Instance.ConfigurationManager.SaveConfig(SelviRioMainBackgroundService.Instance.ConfigurationManager.Config, true);
                return saved ? HttpStatusCode.OK : HttpStatusCode.InternalServerError;
            }
            catch (Exception e)
            {
                Logger.Log($"Error while handling password change request data from {Request.UserHostAddress}: {e}", false, Logger.LogLevel.Default, 0, "INIT");
                Response response = $"{e}";
                response.StatusCode = HttpStatusCode.InternalServerError;
                return response;
            }
        }
    }
}
