namespace Torlatix.FlexiCapture.Authentication {
  /// <summary>
  ///   Класс ресурса со строгой типизацией, предназначенный, в частности, для поиска локализованных строк и т.д.
  /// </summary>
  // Этот класс создан автоматически с помощью такого средства, как ResGen
  // или Visual Studio.
  // Чтобы добавить или удалить член, измените файл ResX и снова запустите ResGen
  // с параметром /str или перестройте свой проект VS.
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
  internal class Resource {
    
    /// <summary>
    /// Created on first use and shared by every getter below.
    /// </summary>
    private static global::System.Resources.ResourceManager resourceMan;
    
    /// <summary>
    /// Null by default. A null culture makes lookups use the calling thread's CurrentUICulture.
    /// </summary>
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal Resource() {
    }
    
    /// <summary>
    ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager ResourceManager {
      get {
        if (object.ReferenceEquals(resourceMan, null)) {
          // The base name must match the namespace-qualified resx embedded in this assembly.
          // Otherwise every getter throws MissingManifestResourceException.
          global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Torlatix.FlexiCapture.Authentication.Resource", typeof(Resource).Assembly);
          resourceMan = temp;
        }
        return resourceMan;
      }
    }
    
    /// <summary>
    ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
    ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo Culture {
      get {
        return resourceCulture;
      }
      set {
        // Static, so setting it changes the culture for all lookups through this class in the
        // whole application domain.
        resourceCulture = value;
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на custom.
    /// </summary>
    internal static string AuthenticationConfigSectionName {
      get {
        // The key is matched by string. If an entry is renamed without regenerating this class,
        // GetString returns null and SectionName degrades to the bare prefix.
        return ResourceManager.GetString("AuthenticationConfigSectionName", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на FlexiCapture Authentication.
    /// </summary>
    internal static string AuthenticationModuleFriendlyName {
      get {
        return ResourceManager.GetString("AuthenticationModuleFriendlyName", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на FlexiCaptureAuthentication.FlexiCaptureAuthenticationModuleService.
    /// </summary>
    internal static string ConfigAdminModuleName {
      get {
        return ResourceManager.GetString("ConfigAdminModuleName", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Torlatix.FlexiCapture.Authentication.Management.CustomAuthenticationSection, Torlatix.FlexiCapture.Authentication, Culture=neutral, PublicKeyToken=d31abc9007944b4d.
    /// </summary>
    internal static string ConfigModuleName {
      get {
        return ResourceManager.GetString("ConfigModuleName", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на FlexiCaptureAuthenticationModuleService.
    /// </summary>
    internal static string ConfigModuleProviderName {
      get {
        return ResourceManager.GetString("ConfigModuleProviderName", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Disable.
    /// </summary>
    internal static string DisableActionName {
      get {
        // This label and EnableActionName are swapped onto the same task, so both should describe
        // actions.
        return ResourceManager.GetString("DisableActionName", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Enable.
    /// </summary>
    internal static string EnableActionName {
      get {
        return ResourceManager.GetString("EnableActionName", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на This feature is locked because it has been configured at a higher level in the configuration hierarchy.
    /// </summary>
    internal static string FeatureIsLockedInfoMessage {
      get {
        // Shown only while the section is locked at a higher configuration level.
        return ResourceManager.GetString("FeatureIsLockedInfoMessage", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на TORLATIX.FlexiCapture.Authentication.xml.
    /// </summary>
    internal static string SchemaFileName {
      get {
        return ResourceManager.GetString("SchemaFileName", resourceCulture);
      }
    }
  }
}
