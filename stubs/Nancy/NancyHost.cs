// Replaces Nancy's self host (Nancy.Hosting.Self) with System.Net.HttpListener.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Nancy.Bootstrapper;

namespace Nancy.Hosting.Self
{
    public class HostConfiguration
    {
        /// <summary>Listens on every host name (+) where a base URI names localhost.</summary>
        public bool RewriteLocalhost { get; set; } = true;
    }

    public class NancyHost : IDisposable
    {
        private readonly INancyBootstrapper bootstrapper;
        private readonly Uri[] baseUris;
        private readonly HttpListener listener = new HttpListener();
        private Type[] moduleTypes;

        public NancyHost(INancyBootstrapper bootstrapper, HostConfiguration configuration, params Uri[] baseUris)
        {
            this.bootstrapper = bootstrapper;
            this.baseUris = baseUris;
            foreach (var uri in baseUris)
            {
                var prefix = uri.ToString().TrimEnd('/') + "/";
                listener.Prefixes.Add(configuration.RewriteLocalhost && uri.IsLoopback ? prefix.Replace("://" + uri.Host, "://+") : prefix);
            }
        }

        public void Start()
        {
            bootstrapper.Initialise();
            moduleTypes = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => typeof(NancyModule).IsAssignableFrom(t) && !t.IsAbstract).ToArray();
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            if (listener.IsListening)
                listener.Stop();
        }

        public void Dispose() => Stop();

        private void Listen()
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
                catch (Exception) when (!listener.IsListening)
                {
                }
            }
        }

        private void Handle(HttpListenerContext http)
        {
            Response response;
            try
            {
                var body = new MemoryStream();
                http.Request.InputStream.CopyTo(body);
                body.Position = 0;
                var basePath = baseUris.Select(u => u.AbsolutePath.TrimEnd('/')).FirstOrDefault(p => http.Request.Url.AbsolutePath.StartsWith(p, StringComparison.OrdinalIgnoreCase)) ?? "";
                var path = "/" + http.Request.Url.AbsolutePath.Substring(basePath.Length).Trim('/');
                var request = new Request(http.Request.HttpMethod, path, body, http.Request.RemoteEndPoint.Address.ToString());
                response = Dispatch(bootstrapper.CreateContext(request));
            }
            catch (Exception e)
            {
                response = bootstrapper.DisplayErrorTraces ? e.ToString() : "";
                response.StatusCode = HttpStatusCode.InternalServerError;
            }
            http.Response.StatusCode = (int)response.StatusCode;
            http.Response.ContentType = response.ContentType;
            http.Response.OutputStream.Write(response.Contents, 0, response.Contents.Length);
            http.Response.Close();
        }

        private Response Dispatch(NancyContext context)
        {
            foreach (var moduleType in moduleTypes)
            {
                var module = (NancyModule)Activator.CreateInstance(moduleType);
                var route = module.Routes.FirstOrDefault(r => r.Method == context.Request.Method && string.Equals(r.Path, context.Request.Path, StringComparison.OrdinalIgnoreCase) && (r.Condition == null || r.Condition(context)));
                if (route != null)
                {
                    module.Context = context;
                    // Actions always get an empty parameter object here, where Nancy fills it with
                    // the captured path segments.
                    return (Response)route.Action(new System.Dynamic.ExpandoObject());
                }
            }
            return HttpStatusCode.NotFound;
        }
    }
}
