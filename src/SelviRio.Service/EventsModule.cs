/*
 * Exposes an HTTP endpoint at /events/ that reads a raw JSON body, logs it, deserializes it into
 * EventDataDto and queues it, with the caller's host, on the EventProcessorManager singleton. A
 * GET on the same path returns a fixed JSON object. Bad JSON gives 400, and any other failure
 * gives 500 with the exception text as the body.
 */
using System;
using System.IO;
using System.Security.Policy;
using System.Text;
using SelviRio.Common;
using SelviRio.Common.Comms;
using SelviRio.Service.Domain;
using Nancy;
using Newtonsoft.Json;

namespace SelviRio.Service
{
    public class EventsModule : NancyModule
    {
        public EventsModule()
            : base("/")
        {
            Post("/events/", PostEvent, null, "CreateCalbeviaEvent");
            Get("/events/", TestGET, null, "TestGet");
        }

        private dynamic TestGET(dynamic arg)
        {
            return Response.AsJson(new { result = "Test GET" });
        }

        private Response PostEvent(dynamic requestData)
        {
            var host = Request.UserHostAddress == "::1" ? System.Net.Dns.GetHostName() : Request.UserHostAddress;
            try
            {
                Logger.Log("Received SelviRio event raw data.");

                Stream stream = Request.Body;
                // The whole body is read in one call using the stream's reported length, then
                // decoded as UTF-8.
                int length = (int)stream.Length;
                byte[] buffer = new BinaryReader(stream).ReadBytes(length);
                var str = System.Text.Encoding.UTF8.GetString(buffer);
                
                Logger.Log(str);

                try
                {   
                    // A failure here, in deserializing or in queueing, is caught by the inner
                    // block and answered with 400, so the outer 500 path only covers reading and
                    // logging the body.
                    var data = JsonConvert.DeserializeObject<EventDataDto>(str);
                    EventProcessorManager.Instance.EnqueueToEventProcessor(data, host);
                }
                catch (Exception ex)
                {
                    Logger.Log($"Could not deserialize to EventDataDto.Trying another option. {ex}");
                    return HttpStatusCode.BadRequest;
                }
                return HttpStatusCode.OK;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error receiving SelviRio event raw data from {host}: {ex}");
                // Nancy turns the string into a Response whose body is the exception text, and the
                // status is then changed to 500.
                Response result = $"{ex}";
                result.StatusCode = HttpStatusCode.InternalServerError;
                return result;
            }
        }
    }
}
