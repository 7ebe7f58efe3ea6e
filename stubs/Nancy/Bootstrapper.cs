// Replaces Nancy's bootstrapper and the namespaces of its hooks: what the service overrides.
using Nancy.Bootstrapper;
using Nancy.Configuration;
using Nancy.Conventions;
using Nancy.TinyIoc;

namespace Nancy.Configuration
{
    public interface INancyEnvironment
    {
        /// <summary>With displayErrorTraces a failing route answers with the exception's text.</summary>
        void Tracing(bool enabled, bool displayErrorTraces);
    }
}

namespace Nancy.Conventions
{
    public class NancyConventions
    {
    }
}

namespace Nancy.TinyIoc
{
    public class TinyIoCContainer
    {
    }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
    }

    public interface INancyBootstrapper
    {
        void Initialise();
        NancyContext CreateContext(Request request);
        bool DisplayErrorTraces { get; }
    }
}

namespace Nancy
{
    public class DefaultNancyBootstrapper : INancyBootstrapper, INancyEnvironment, IPipelines
    {
        private readonly TinyIoCContainer container = new TinyIoCContainer();

        public bool DisplayErrorTraces { get; private set; }

        public virtual void Configure(INancyEnvironment environment)
        {
        }

        protected virtual void ConfigureConventions(NancyConventions nancyConventions)
        {
        }

        protected virtual void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
        }

        public void Initialise()
        {
            Configure(this);
            ConfigureConventions(new NancyConventions());
        }

        public NancyContext CreateContext(Request request)
        {
            var context = new NancyContext { Request = request };
            // Every request gets this one shared container; Nancy passes RequestStartup a child
            // container made for that request.
            RequestStartup(container, this, context);
            return context;
        }

        void INancyEnvironment.Tracing(bool enabled, bool displayErrorTraces) => DisplayErrorTraces = displayErrorTraces;
    }
}
