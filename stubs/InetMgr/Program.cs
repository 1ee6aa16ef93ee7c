// Stand-in for IIS Manager (InetMgr.exe), the host that loads the extension: it reads administration.config's
// moduleProviders and modules, creates each provider and its client module, and shows the authentication
// features the modules register, with their tasks; with "toggle" it runs the feature's task as a click does.
namespace InetMgr
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Design;
    using System.Linq;
    using Microsoft.Web.Administration;
    using Microsoft.Web.Management.Client;
    using Microsoft.Web.Management.Client.Extensions;
    using Microsoft.Web.Management.Server;

    /// <summary>
    /// InetMgr.exe "site" virtual-path [toggle], run from an IIS machine folder.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: InetMgr.exe \"<site>\" <virtual path> [toggle]");
                return 1;
            }
            var extensions = new ExtensibilityManager();
            var services = new ServiceContainer();
            services.AddService(typeof(IExtensibilityManager), extensions);
            services.AddService(typeof(Connection), new Connection(new ManagementUnit(args[0], args[1])));
            using (var manager = new ServerManager())
            {
                Configuration administration = manager.GetAdministrationConfiguration();
                var providers = administration.GetSection("moduleProviders").GetCollection().Cast<ConfigurationElement>().ToList();
                foreach (ConfigurationElement module in administration.GetSection("modules").GetCollection())
                {
                    ConfigurationElement entry = providers.FirstOrDefault(p => (string)p["name"] == (string)module["name"]);
                    if (entry == null)
                    {
                        continue;
                    }
                    var provider = (ModuleProvider)Activator.CreateInstance(Type.GetType((string)entry["type"], true));
                    provider.Name = (string)entry["name"];
                    if (provider.SupportsScope(ManagementScope.Application))
                    {
                        // The provider gets null as its management context here, whereas IIS
                        // Manager passes the context of its connection.
                        ModuleDefinition definition = provider.GetModuleDefinition(null);
                        var client = (IModule)Activator.CreateInstance(Type.GetType(definition.ClientModuleTypeName, true));
                        client.Initialize(services, new ModuleInfo(definition.Name, provider));
                    }
                }
            }
            foreach (AuthenticationFeature feature in extensions.Features)
            {
                feature.Load();
                Show(feature);
                if (args.Length > 2 && args[2] == "toggle")
                {
                    TaskList tasks = feature.GetTaskList();
                    MethodTaskItem task = tasks.GetTaskItems().OfType<MethodTaskItem>().First();
                    if (!task.Enabled)
                    {
                        Console.WriteLine("The task " + task.Text + " is disabled.");
                        continue;
                    }
                    tasks.GetType().GetMethod(task.MethodName).Invoke(tasks, null);
                    Show(feature);
                }
            }
            return 0;
        }

        private static void Show(AuthenticationFeature feature)
        {
            Console.WriteLine("{0}: {1}, enabled {2}", feature.Name, feature.AuthenticationType, feature.IsEnabled);
            foreach (TaskItem item in feature.GetTaskList().GetTaskItems())
            {
                var message = item as MessageTaskItem;
                Console.WriteLine(message != null ? "  " + message.MessageType + ": " + item.Text : "  Task " + item.Text + (item.Enabled ? "" : " (disabled)"));
            }
        }

        /// <summary>
        /// Keeps the extensions that modules register.
        /// </summary>
        private sealed class ExtensibilityManager : IExtensibilityManager
        {
            private readonly List<object> extensions = new List<object>();

            public IEnumerable<AuthenticationFeature> Features
            {
                get { return extensions.OfType<AuthenticationFeature>(); }
            }

            public void RegisterExtension(Type extensionType, object extension)
            {
                extensions.Add(extension);
            }
        }
    }
}
