namespace Torlatix.FlexiCapture.Authentication.Management {
  using System.Web;
  using Microsoft.Web.Administration;
  using Microsoft.Web.Management.Server;
  
  /// <summary>
  /// Server side of the IIS Manager feature. The base class toggles the attribute named by
  /// EnabledPropertyName inside SectionName, so both names must match the section schema.
  /// </summary>
  internal class CustomAuthenticationModuleService: ConfigurationAuthenticationModuleService {
    /// <summary>
    /// Код свойства "включено" в наборе свойств
    /// </summary>
    const int EnabledPropertyCode = 1;

    /// <summary>
    /// Код свойства "заблокировано" в наборе свойств
    /// </summary>
    const int LockedPropertyCode = 2;

    /// <summary>
    /// Объект секции конфигурации
    /// </summary>
    CustomAuthenticationSection _config;

    /// <summary>
    /// Возвращает объект секции конфигурации
    /// </summary>
    CustomAuthenticationSection Configuration {
      get {
        if (_config == null) {
          // Loaded on first access and then cached per service instance, so SetEnabled edits the
          // same object that ManagementUnit.Update commits.
          _config = (CustomAuthenticationSection)ManagementUnit.Configuration.GetSection(CustomAuthenticationSection.SectionName, typeof(CustomAuthenticationSection));
        }

        return _config;
      }
    }

    /// <summary>
    /// Возвращает имя изменяемого свойства секции конфигурации
    /// </summary>
    protected override string EnabledPropertyName { get { return "enabled"; } }

    /// <summary>
    /// Возвращает имя секции конфигурации
    /// </summary>
    protected override string SectionName { get { return CustomAuthenticationSection.SectionName; } }

    /// <summary>
    /// Получает данные для отображения на странице конфигурации GUI IIS
    /// </summary>
    [ModuleServiceMethod(PassThrough = true)]
    public PropertyBag GetConfiguration() {
      // Always empty, because the section declares no editable settings besides the enabled flag.
      PropertyBag bag = new PropertyBag();

      return bag;
    }

    /// <summary>
    /// Частичное сохранение изменений конфигурации из GUI IIS. Используется явно задекларированные свойства секции. На данный момент свойств нет.
    /// </summary>
    [ModuleServiceMethod(PassThrough = true)]
    public void SetConfiguration(PropertyBag bag) {
            // Commits pending changes even though the bag is ignored, since there are no
            // properties to copy.
            ManagementUnit.Update();
    }

    /// <summary>
    /// Получает данные для отображения на странице функциональности модуля в GUI IIS
    /// </summary>
    [ModuleServiceMethod(PassThrough = true)]
    public PropertyBag GetEnabled() {
      PropertyBag bag = new PropertyBag();

      // Keys 1 and 2 are the bag codes; whatever reads this bag must use the same numbers.
      bag.Add(EnabledPropertyCode, Configuration.IsEnabled);
      bag.Add(LockedPropertyCode, Configuration.IsLocked);

      return bag;
    }

    /// <summary>
    /// Частичное сохранение из GUI IIS. Задаем статус функциональности модуля
    /// </summary>
    [ModuleServiceMethod(PassThrough = true)]
    public void SetEnabled(bool enabled) {
      Configuration.IsEnabled = enabled;
            // Without Update the new value stays in memory and is never written to configuration.
            ManagementUnit.Update();
    }
  }
}
