// Stand-in for the host application's plugin loading types.
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    /// <summary>Lets a plugin add its services to the host's service collection.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks a class that the host creates once its services are built.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>What the host tells a plugin about itself: its name and its folders.</summary>
    public class PluginContext(string spec, string assemblyDir, string contentDir)
    {
        public string Spec { get; } = spec;

        public string AssemblyDir { get; } = assemblyDir;

        public string ContentDir { get; } = contentDir;
    }
}
