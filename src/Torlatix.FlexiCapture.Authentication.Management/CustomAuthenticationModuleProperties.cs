namespace Torlatix.FlexiCapture.Authentication.Management {
  /// <summary>
  /// Коды свойств модуля в наборе свойств, которые заполняет CustomAuthenticationModuleService
  /// </summary>
  public enum CustomAuthenticationModuleProperties {
    /// <summary>
    /// Включено
    /// </summary>
    Enabled = 1,

    /// <summary>
    /// Заблокировано
    /// </summary>
    IsLocked = 2
  }
}
