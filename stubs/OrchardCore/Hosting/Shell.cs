// Stand-in for Orchard Core's shell (OrchardCore.Environment.Shell): one tenant named "Default" whose configuration is the app configuration.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace OrchardCore.Environment.Shell
{
    public class ShellSettings
    {
        public string Name { get; } = "Default";
    }

    public interface IShellReleaseManager
    {
        void RequestRelease();
    }

    /// <summary>The one tenant's services live for the whole app, and settings changes apply at once, so a release has nothing to rebuild.</summary>
    internal sealed class ShellReleaseManager : IShellReleaseManager
    {
        public void RequestRelease()
        {
        }
    }
}

namespace OrchardCore.Environment.Shell.Configuration
{
    public interface IShellConfiguration : IConfiguration
    {
    }

    internal sealed class ShellConfiguration(IConfiguration configuration) : IShellConfiguration
    {
        public string? this[string key]
        {
            get => configuration[key];
            set => configuration[key] = value;
        }

        public IEnumerable<IConfigurationSection> GetChildren() => configuration.GetChildren();

        public IChangeToken GetReloadToken() => configuration.GetReloadToken();

        public IConfigurationSection GetSection(string key) => configuration.GetSection(key);
    }
}
