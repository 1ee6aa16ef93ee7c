// Stand-in for the client side of IIS Manager's extensibility API (Microsoft.Web.Management.Client):
// modules, connections, module service proxies and task lists, in-process with the server side.
namespace Microsoft.Web.Management.Client
{
    using System;
    using System.Collections;
    using System.Linq;
    using System.Reflection;
    using Microsoft.Web.Management.Server;

    /// <summary>
    /// The way the host initializes a client module.
    /// </summary>
    public interface IModule
    {
        void Initialize(IServiceProvider serviceProvider, ModuleInfo moduleInfo);
    }

    /// <summary>
    /// Registers the extensions that modules offer to the host.
    /// </summary>
    public interface IExtensibilityManager
    {
        void RegisterExtension(Type extensionType, object extension);
    }

    /// <summary>
    /// The name of a client module and its provider.
    /// </summary>
    public sealed class ModuleInfo
    {
        public ModuleInfo(string name, ModuleProvider provider)
        {
            Name = name;
            Provider = provider;
        }

        public string Name { get; private set; }

        public ModuleProvider Provider { get; private set; }
    }

    /// <summary>
    /// A client module of IIS Manager.
    /// </summary>
    public abstract class Module : IModule
    {
        protected internal IServiceProvider ServiceProvider { get; private set; }

        public ModuleInfo ModuleInfo { get; private set; }

        protected virtual void Initialize(IServiceProvider serviceProvider, ModuleInfo moduleInfo)
        {
            ServiceProvider = serviceProvider;
            ModuleInfo = moduleInfo;
        }

        void IModule.Initialize(IServiceProvider serviceProvider, ModuleInfo moduleInfo)
        {
            Initialize(serviceProvider, moduleInfo);
        }
    }

    /// <summary>
    /// The connection to one management unit.
    /// </summary>
    public sealed class Connection
    {
        public Connection(ManagementUnit managementUnit)
        {
            ManagementUnit = managementUnit;
        }

        public ManagementUnit ManagementUnit { get; private set; }

        /// <summary>
        /// Creates a proxy of the type that calls the module's service on this connection.
        /// </summary>
        public ModuleServiceProxy CreateProxy(Module module, Type proxyType)
        {
            var proxy = (ModuleServiceProxy)Activator.CreateInstance(proxyType);
            proxy.Module = module;
            proxy.Connection = this;
            return proxy;
        }
    }

    /// <summary>
    /// Calls the [ModuleServiceMethod] methods of a module's service.
    /// </summary>
    public abstract class ModuleServiceProxy
    {
        internal Module Module;

        internal Connection Connection;

        /// <summary>
        /// Calls the method on an instance of the provider's ServiceType bound to the connection's management unit.
        /// </summary>
        protected object Invoke(string methodName, params object[] parameters)
        {
            var service = (ModuleService)Activator.CreateInstance(Module.ModuleInfo.Provider.ServiceType, true);
            service.ManagementUnit = Connection.ManagementUnit;
            MethodInfo method = service.GetType().GetMethods()
                .Single(m => m.Name == methodName && m.IsDefined(typeof(ModuleServiceMethodAttribute), false));
            return method.Invoke(service, parameters);
        }
    }

    /// <summary>
    /// The tasks that a feature shows.
    /// </summary>
    public abstract class TaskList
    {
        public abstract ICollection GetTaskItems();
    }

    /// <summary>
    /// One item of a task list.
    /// </summary>
    public abstract class TaskItem
    {
        protected TaskItem(string text, string category)
        {
            Text = text;
            Enabled = true;
        }

        public string Text { get; private set; }

        public bool Enabled { get; set; }
    }

    /// <summary>
    /// A task that calls a method of its task list.
    /// </summary>
    public sealed class MethodTaskItem : TaskItem
    {
        public MethodTaskItem(string methodName, string text, string category)
            : base(text, category)
        {
            MethodName = methodName;
        }

        public string MethodName { get; private set; }
    }

    /// <summary>
    /// The kinds of message that a task list shows.
    /// </summary>
    public enum MessageTaskItemType
    {
        Information = 0,
        Warning = 1,
        Error = 2
    }

    /// <summary>
    /// A message shown among the tasks.
    /// </summary>
    public sealed class MessageTaskItem : TaskItem
    {
        public MessageTaskItem(MessageTaskItemType messageType, string message, string category)
            : base(message, category)
        {
            MessageType = messageType;
        }

        public MessageTaskItemType MessageType { get; private set; }
    }
}

namespace Microsoft.Web.Management.Client.Win32
{
    using System;

    /// <summary>
    /// The wait cursor while a call runs; nothing to show on this machine.
    /// </summary>
    public sealed class WaitCursor : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace Microsoft.Web.Management.Client.Extensions
{
    using System;

    /// <summary>
    /// The kinds of IIS authentication.
    /// </summary>
    public enum AuthenticationType
    {
        Challenge = 0,
        Login = 1,
        Redirect = 2,
        Custom = 3
    }

    /// <summary>
    /// An authentication shown under IIS Manager's Authentication feature.
    /// </summary>
    public abstract class AuthenticationFeature
    {
        protected AuthenticationFeature(Module module)
        {
            Module = module;
        }

        /// <summary>
        /// Raised when the feature saved its settings.
        /// </summary>
        public event EventHandler AuthenticationSettingsSaved;

        public Module Module { get; private set; }

        public abstract AuthenticationType AuthenticationType { get; }

        public abstract string Name { get; }

        public bool IsEnabled { get; private set; }

        public abstract TaskList GetTaskList();

        public abstract void Load();

        protected void SetEnabled(bool enabled)
        {
            IsEnabled = enabled;
        }

        protected object GetService(Type serviceType)
        {
            return Module.ServiceProvider.GetService(serviceType);
        }

        protected void OnAuthenticationSettingsSaved()
        {
            if (AuthenticationSettingsSaved != null)
            {
                AuthenticationSettingsSaved(this, EventArgs.Empty);
            }
        }
    }
}
