namespace Torlatix.FlexiCapture.Authentication.Management {
  using System;
  using System.Security.Principal;
  using Microsoft.Web.Management.Client;
  using Microsoft.Web.Management.Client.Extensions;
  using Microsoft.Web.Management.Server;

  /// <summary>
  /// Производный класс для клиента модуля
  /// </summary>
  public class ManagementModule: Module {
    /// <summary>
    /// Перезаписываем метод, чтобы зарегистрировать контрол с вкладкой в GUI IIS
    /// </summary>
    protected override void Initialize(IServiceProvider serviceProvider, ModuleInfo moduleInfo) {
      base.Initialize(serviceProvider, moduleInfo);

      // The as-cast gives null when the host lacks the service, and then nothing is registered.
      IExtensibilityManager extensibilityManager = serviceProvider.GetService(typeof(IExtensibilityManager)) as IExtensibilityManager;
      if (extensibilityManager != null) {
        // Registered under AuthenticationFeature, so it is listed with the other authentication
        // providers.
        extensibilityManager.RegisterExtension(typeof(AuthenticationFeature), new CustomAuthenticationFeature(this));
      }
    }
  }
}
