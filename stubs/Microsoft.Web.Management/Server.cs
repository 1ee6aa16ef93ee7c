// Stand-in for the server side of IIS Manager's extensibility API (Microsoft.Web.Management.Server):
// module providers, module services and the management unit over Microsoft.Web.Administration.
namespace Microsoft.Web.Management.Server
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Web.Administration;

    /// <summary>
    /// The scopes at which IIS Manager shows a module.
    /// </summary>
    public enum ManagementScope
    {
        Server = 0,
        Site = 1,
        Application = 2
    }

    /// <summary>
    /// What IIS Manager knows of the connection that asks for a module.
    /// </summary>
    public interface IManagementContext
    {
    }

    /// <summary>
    /// A module registered in administration.config's moduleProviders.
    /// </summary>
    public abstract class ModuleProvider
    {
        /// <summary>
        /// Gets the name under which the host registered the provider.
        /// </summary>
        public string Name { get; set; }

        public virtual string FriendlyName
        {
            get { return Name; }
        }

        /// <summary>
        /// Gets the type of the module service that runs the client module's calls.
        /// </summary>
        public abstract Type ServiceType { get; }

        public abstract ModuleDefinition GetModuleDefinition(IManagementContext context);

        public abstract bool SupportsScope(ManagementScope scope);
    }

    /// <summary>
    /// A module provider for one configuration section.
    /// </summary>
    public abstract class ConfigurationModuleProvider : ModuleProvider
    {
        protected abstract string ConfigurationSectionName { get; }
    }

    /// <summary>
    /// Names the client module of a provider.
    /// </summary>
    public sealed class ModuleDefinition
    {
        public ModuleDefinition(string name, string clientModuleTypeName)
        {
            Name = name;
            ClientModuleTypeName = clientModuleTypeName;
        }

        public string Name { get; private set; }

        public string ClientModuleTypeName { get; private set; }
    }

    /// <summary>
    /// Runs the calls of a client module against its management unit.
    /// </summary>
    public abstract class ModuleService
    {
        protected internal ManagementUnit ManagementUnit { get; internal set; }
    }

    /// <summary>
    /// A module service for an authentication section with an enabled property.
    /// </summary>
    public abstract class ConfigurationAuthenticationModuleService : ModuleService
    {
        protected abstract string EnabledPropertyName { get; }

        protected abstract string SectionName { get; }
    }

    /// <summary>
    /// Marks a module service method that a client module may call.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ModuleServiceMethodAttribute : Attribute
    {
        public bool PassThrough { get; set; }
    }

    /// <summary>
    /// Values passed between a module service and its client, by integer key.
    /// </summary>
    public sealed class PropertyBag : Dictionary<int, object>
    {
    }

    /// <summary>
    /// The configuration that a connection manages: the server's, or a site's path.
    /// </summary>
    public sealed class ManagementUnit
    {
        private readonly ServerManager serverManager = new ServerManager();

        /// <summary>
        /// Manages applicationHost.config when siteName is null, else the web.config of the site's path.
        /// </summary>
        public ManagementUnit(string siteName, string path)
        {
            Configuration = new ManagementConfiguration(siteName == null
                ? serverManager.GetApplicationHostConfiguration()
                : serverManager.GetWebConfiguration(siteName, path));
        }

        public ManagementConfiguration Configuration { get; private set; }

        /// <summary>
        /// Commits the changes.
        /// </summary>
        public void Update()
        {
            serverManager.CommitChanges();
        }
    }

    /// <summary>
    /// The configuration of a management unit.
    /// </summary>
    public sealed class ManagementConfiguration
    {
        private readonly Configuration configuration;

        internal ManagementConfiguration(Configuration configuration)
        {
            this.configuration = configuration;
        }

        public ConfigurationSection GetSection(string sectionPath, Type type)
        {
            return configuration.GetSection(sectionPath, type);
        }
    }
}
