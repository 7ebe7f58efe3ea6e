using System.Collections.Concurrent;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Configuration;
using Nancy.Conventions;
using Nancy.TinyIoc;

namespace SelviRio.Service
{
    class Bootstrapper : DefaultNancyBootstrapper
    {
        // The bootstrapper enables you to reconfigure the composition of the framework,
        // by overriding the various methods and properties.
        // For more information https://github.com/NancyFx/Nancy/wiki/Bootstrapper

        public override void Configure(INancyEnvironment environment)
        {
            environment.Tracing(true, true);
        }

        // used to configure the conventions within your application
        protected override void ConfigureConventions(NancyConventions nancyConventions)
        {
        }

        // configure the container you use to resolve types
        protected override void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
        }
    }
}
