using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using Microsoft.Web.Management.Server;
using Microsoft.Web.Management.Client;
using Microsoft.Web.Management.Client.Win32;
using Microsoft.Web.Management.Client.Extensions;

namespace Torlatix.FlexiCapture.Authentication.Management
{
	public class CustomAuthenticationModuleProvider : ConfigurationModuleProvider
	{

		protected override string ConfigurationSectionName
		{
			get
			{
				return CustomAuthenticationSection.SectionName;
			}
		}

		public override ModuleDefinition GetModuleDefinition(IManagementContext context)
		{
			// Должно быть публичное имя класса
			string type = typeof(ManagementModule).AssemblyQualifiedName;

			// The module is registered by this assembly-qualified type name, so renaming or moving
			// ManagementModule changes what the client loads; Name comes from the base provider.
			return new ModuleDefinition(Name, type);
		}

		/// <summary>
		///  Gets the type of the Microsoft.Web.Management.Server.ModuleService class  
		/// для данного объекта (совпадает с Name и с именем ресурса, alt -enter на ModuleDefinition)
		/// </summary>
		public override Type ServiceType
		{
			get
			{
				return typeof(CustomAuthenticationModuleService);
			}
		}

		/// <summary>
		/// Gets the friendly name to be displayed for a module. 
		/// </summary>
		public override string FriendlyName
		{
			get
			{
				return Resource.AuthenticationModuleFriendlyName;
			}
		}

		/// <summary>
		/// Returns true for every scope, so the feature is offered at every configuration level.
		/// </summary>
		public override bool SupportsScope(ManagementScope scope)
		{
			// could also use BitArithmetic.EnumHasFlag(ManagementScope.SiteScope), BitArithmetic.IsAnySet
			// but than class BitArithmetic should be installed 
			return true;
		}
	}

	public class CustomAuthenticationModuleProxy : ModuleServiceProxy
	{
		public Dictionary<string, string> GetEnabled()
		{
			var propBag = (PropertyBag)Invoke("GetEnabled");

			Dictionary<string, string> ret = new Dictionary<string, string>();
			// The bag is indexed by CustomAuthenticationModuleProperties, so the service must fill
			// the same slots; Load parses both strings with bool.Parse, so each slot's ToString
			// must be a boolean literal.
			ret.Add("enabled", propBag[(int)CustomAuthenticationModuleProperties.Enabled].ToString());
			ret.Add("isLocked", propBag[(int)CustomAuthenticationModuleProperties.IsLocked].ToString());
			return ret;
		}

		public void SetEnabled(bool enabled)
		{
			Invoke("SetEnabled", enabled);
		}

	}

	class CustomAuthenticationFeature : AuthenticationFeature
	{
		private bool isLocked = false;
		TaskList taskList;
		CustomAuthenticationModuleProxy serviceProxy;

		public CustomAuthenticationFeature(Module module)
			: base(module)
		{
		}

		/// <summary>
		/// Gets an enum that identifies the Custom authentication type handled by this feature.
		/// </summary>
		public override AuthenticationType AuthenticationType
		{
			get { return AuthenticationType.Custom; }
		}

		/// <summary>
		/// Gets the boolean value indicating is the Authentication* section is locked
		/// </summary>
		public bool IsLocked
		{
			get { return isLocked; }
		}

		/// <summary>
		/// Returns the task list object that describes the feature
		/// </summary>
		/// <returns>Task list object the describes the feature</returns>
		public override TaskList GetTaskList()
		{
			// Created once on first request and reused afterwards.
			if(taskList == null)
			{
				taskList = new CustomAuthenticationTaskList(this);
			}

			return taskList;
		}

		/// <summary>
		/// Gets the name of this feature to display when the feature is listed
		/// in the Features view
		/// </summary>
		public override string Name { get { return Resource.AuthenticationModuleFriendlyName; } }

		/// <summary>
		/// Loads the information for the feature
		/// </summary>
		public override void Load()
		{
			using(new WaitCursor())
			{
				// Both flags come from one service call; a missing key or non-boolean text throws
				// before isLocked is updated.
				var ret = ServiceProxy.GetEnabled();
				SetEnabled(bool.Parse(ret["enabled"]));
				isLocked = bool.Parse(ret["isLocked"]);
			}
		}

		CustomAuthenticationModuleProxy ServiceProxy
		{
			get
			{
				// The proxy is created lazily through the Connection service and then reused.
				if(serviceProxy == null)
				{
					Connection connection = (Connection)GetService(typeof(Connection));
					serviceProxy = (CustomAuthenticationModuleProxy)connection.CreateProxy(Module, typeof(CustomAuthenticationModuleProxy));
				}
				return serviceProxy;
			}
		}

		/// <summary>
		/// Changes the value of the active property.
		/// </summary>
		internal void ToggleEnabled()
		{
			bool flag = !this.IsEnabled;

			using(new WaitCursor())
			{
				// The server is changed before local state, so if the call throws, the displayed
				// state stays as it was and the saved event is not raised.
				ServiceProxy.SetEnabled(flag);
				SetEnabled(flag);
			}
			OnAuthenticationSettingsSaved();
		}
	}
}
