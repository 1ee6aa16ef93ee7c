namespace Torlatix.FlexiCapture.Authentication.Management {
  using Microsoft.Web.Administration;
  
  /// <summary>
  /// Класс, описывающий свойства секции конфигурации
  /// </summary>
  public class CustomAuthenticationSection : ConfigurationSection {
    /// <summary>
    /// Возвращает имя секции конфигурации
    /// </summary>
    public static string SectionName {
      get {
        // The path depends on a resource value. A value "x" gives
        // system.webServer/security/authentication/x.
        return "system.webServer/security/authentication/" + Resource.AuthenticationConfigSectionName;
      }
    }

    /// <summary>
    /// Задает/возвращает состояние модуля (вкл/выкл)
    /// </summary>
    public bool IsEnabled {
      get {
        // The schema must declare enabled as a bool, because the unboxing cast fails for any other
        // type.
        return (bool) this["enabled"];
      }
      set {
        this["enabled"] = value;
      }
    }
  }
}
