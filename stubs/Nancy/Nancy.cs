// Replaces Nancy: modules, routes, requests and responses, as the service's modules use them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Nancy
{
    public enum HttpStatusCode
    {
        OK = 200,
        BadRequest = 400,
        NotFound = 404,
        InternalServerError = 500
    }

    public class NancyContext
    {
        public Request Request { get; internal set; }
    }

    public class Request
    {
        public Request(string method, string path, Stream body, string userHostAddress)
        {
            Method = method;
            Path = path;
            Body = body;
            UserHostAddress = userHostAddress;
        }

        public string Method { get; }
        public string Path { get; }
        /// <summary>A seekable copy of the request's body.</summary>
        public Stream Body { get; }
        public string UserHostAddress { get; }
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public string ContentType { get; set; } = "text/html";
        public byte[] Contents { get; set; } = new byte[0];

        public static implicit operator Response(HttpStatusCode statusCode) => new Response { StatusCode = statusCode };

        public static implicit operator Response(string contents) => new Response { Contents = Encoding.UTF8.GetBytes(contents) };
    }

    public class ResponseFormatter
    {
        public Response AsJson(object model) => new Response { ContentType = "application/json", Contents = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(model)) };
    }

    public class Route
    {
        public string Method;
        public string Path;
        public string Name;
        public Func<NancyContext, bool> Condition;
        public Func<dynamic, object> Action;
    }

    /// <summary>
    /// A module is built for each request; its constructor registers its routes below its path.
    /// </summary>
    public abstract class NancyModule
    {
        protected NancyModule(string modulePath)
        {
            ModulePath = modulePath;
        }

        public string ModulePath { get; }
        public List<Route> Routes { get; } = new List<Route>();
        public NancyContext Context { get; set; }
        public Request Request => Context?.Request;
        public ResponseFormatter Response { get; } = new ResponseFormatter();

        public void Get(string path, Func<dynamic, object> action, Func<NancyContext, bool> condition = null, string name = null) => AddRoute("GET", path, action, condition, name);

        public void Post(string path, Func<dynamic, object> action, Func<NancyContext, bool> condition = null, string name = null) => AddRoute("POST", path, action, condition, name);

        public void Post<T>(string path, Func<dynamic, T> action, Func<NancyContext, bool> condition = null, string name = null) => AddRoute("POST", path, p => action(p), condition, name);

        private void AddRoute(string method, string path, Func<dynamic, object> action, Func<NancyContext, bool> condition, string name)
        {
            // Paths are literal text here. Unlike Nancy, a {name} segment captures nothing and
            // matches only itself.
            var fullPath = "/" + (ModulePath.Trim('/') + "/" + path.Trim('/')).Trim('/');
            Routes.Add(new Route { Method = method, Path = fullPath, Action = action, Condition = condition, Name = name });
        }
    }
}
