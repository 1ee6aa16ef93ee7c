/*
 * Installs and uninstalls a custom IIS authentication module and adjusts IIS configuration around
 * it. It uses Microsoft.Web.Administration to edit applicationHost.config, administration.config
 * and the web.config files of the applications under one site. CommonPart unlocks the
 * authentication and httpErrors section definitions and sets up the Server application's ISAPI
 * handler. Install puts the assemblies in the GAC, copies the section schema, registers the module
 * and its IIS Manager provider, switches Monitoring to the custom authentication with per-path
 * exceptions, and writes one shared machine key pair. Uninstall reverts most of Install's changes
 * and the authentication section definition, then removes the schema file and GAC entries. The
 * target site always comes from findRootSite, and most steps open their own ServerManager and
 * commit on their own, so a failure leaves the earlier steps saved.
 */
using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.EnterpriseServices.Internal;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ApplicationException = System.ApplicationException;

namespace Torlatix.FlexiCapture.Authentication
{
    /// <summary>
    /// Tool for Torlatix FlexiCapture server's authentication module modification.
    /// for IIS 7.x or higher versions.
    /// </summary>
    public static class InstallTool
    {
        /// <summary>
        /// Location paths relative to the Monitoring application. modifyMonitoringWebConfig creates
        /// location entries under these exact strings, and restoreMonitoringWebConfig removes them
        /// by the same strings, so a change here must stay identical in both places or restore will
        /// leave entries behind.
        /// </summary>
        private static string dbConnectionPagePath = "DBConnection.aspx";
        private static string webResourcePath = "WebResource.axd";
        private static string imagesPath = "Images";
        private static string menuStylePath = "App_Themes/DefaultTheme/Menu.css";
        private static string mainPageStylePath = "App_Themes/DefaultTheme/MainPageStyle.css";
        private static string styleSheetPath = "App_Themes/DefaultTheme/StyleSheet.css";
        private static string scanStationInstallPath = "ScanStationInstall";

        /// <summary>
        /// Attribute name shared by the authentication sections; each one is switched on or off by
        /// assigning a bool to it.
        /// </summary>
        private const string enabledAttribute = "enabled";

        #region DllImports

        [System.Runtime.InteropServices.DllImport("Kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool CreateSymbolicLink(string linkName, string existingFileName, IntPtr securityAttributes);

        #endregion

        #region Public methods

        /// <summary>
        /// Configures FlexiCapture Server and Monitoring Web without linking .dll.
        /// </summary>
        public static void CommonPart()
        {
            // Both unlock steps run first because the later web.config writes set httpErrors and
            // authentication sections below applicationHost.config. IIS only accepts those writes
            // once the section definitions have OverrideModeDefault Allow.
            allowAutenticationSectionModification();
            allowHttpErrorsSectionModification();
            // Throws ApplicationException if no site hosts the Server application, which aborts
            // CommonPart before the ScanStationInstall step.
            configureApplicationServerHandler();
            // The ScanStationInstall folder step is optional: any exception from it is ignored, so
            // CommonPart still finishes when that folder or its configuration cannot be opened.
            try
            {
                modifyScanStationInstallWebConfig();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Installs the tool.
        /// </summary>
        public static void Install()
        {
            // Assemblies go into the GAC and the schema file is copied before any configuration
            // entry that names the module types or the custom section is written. The Monitoring
            // steps then rely on the module entry and the unlocked section definition being in
            // place.
            registerModulesInGac();
            copySchemaFile();
            modifyApplicationHostConfig();
            modifyAdministrationConfig();
            modifyRootWebConfig();
            modifyMonitoringWebConfig();
            // A failure while setting the ScanStationInstall error pages is ignored, so the
            // machine keys are still generated and written.
            try
            {
                modifyScanStationInstallFolderErrorPages();
            }
            catch (Exception)
            {
            }
            // Runs last, so the keys are written only after all earlier steps have succeeded; each
            // run creates a new random pair.
            generateMachineKeys();
        }

        /// <summary>
        /// Uninstalls the tool.
        /// </summary>
        public static void Uninstall()
        {
            // Configuration is reverted before the schema file and GAC assemblies are removed,
            // while IIS can still parse the custom section and resolve the module types. Each
            // restore step except restoreRootWebConfig catches and prints its own exceptions, so
            // later steps still run.
            restoreMonitoringWebConfig();
            restoreRootWebConfig();
            restoreAdministrationConfig();
            restoreApplicationHostConfig();
            removeSchemaFile();
            unregisterModulesFromGac();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Registers the modules in GAC.
        /// </summary>
        private static void registerModulesInGac()
        {
            // Publish.GacInstall and GacRemove take the full path of an assembly file on disk.
            var publish = new System.EnterpriseServices.Internal.Publish();
            // The main assembly is located by the module file name of AuthenticationModule inside
            // the folder the tool was started from.
            publish.GacInstall(Path.Combine(System.Windows.Forms.Application.StartupPath, typeof(AuthenticationModule).Module.Name));
            // Before Windows 8 the separate Net20 assembly is also registered, because
            // modifyAdministrationConfig points the IIS Manager provider at a type in that file on
            // those systems.
            if (!isWindows8())
            {
                publish.GacInstall(Path.Combine(System.Windows.Forms.Application.StartupPath, "Torlatix.FlexiCapture.Authentication.Net20.dll"));
            }
        }

        /// <summary>
        /// Removes the modules from GAC.
        /// </summary>
        private static void unregisterModulesFromGac()
        {
            try
            {
                var publish = new System.EnterpriseServices.Internal.Publish();
                // Builds the path from the folder of the running assembly, while the Net20 removal
                // below uses the startup folder.
                publish.GacRemove(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), typeof(AuthenticationModule).Module.Name));
                if (!isWindows8())
                {
                    publish.GacRemove(Path.Combine(System.Windows.Forms.Application.StartupPath, "Torlatix.FlexiCapture.Authentication.Net20.dll"));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Installation failed");
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Copies the XSD schema file to Windows\System32\Inetsrv\Config\Schema.
        /// </summary>
        private static void copySchemaFile()
        {
            // The schema file is expected next to the executable; File.Copy throws if it is
            // missing, which stops Install before any IIS configuration is changed.
            var source = Path.Combine(System.Windows.Forms.Application.StartupPath, Resource.SchemaFileName);
            // Builds System32\inetsrv\config\schema one segment at a time. IIS reads section
            // schemas from this folder, so the custom authentication section is recognised once
            // the file is there.
            var target = Path.Combine(Environment.SystemDirectory, "inetsrv");
            target = Path.Combine(target, "config");
            target = Path.Combine(target, "schema");
            target = Path.Combine(target, Resource.SchemaFileName);
            // Overwrite is true, so rerunning Install replaces an older copy of the schema.
            File.Copy(source, target, true);
        }

        /// <summary>
        /// Removes XSD schema file from Windows\System32\Inetsrv\Config\Schema.
        /// </summary>
        private static void removeSchemaFile()
        {
            try
            {
                var path = Path.Combine(Environment.SystemDirectory, "inetsrv");
                path = Path.Combine(path, "config");
                path = Path.Combine(path, "schema");
                path = Path.Combine(path, Resource.SchemaFileName);
                // Checking existence first makes a second Uninstall a no-op instead of an error.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Installation failed");
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Modifies ApplicationHost.config.
        /// </summary>
        private static void modifyApplicationHostConfig()
        {
            using (var manager = new ServerManager())
            {
                // All changes below are collected on this one configuration object and saved
                // together by the single CommitChanges at the end.
                Configuration applicationHostConfig = manager.GetApplicationHostConfiguration();

                ConfigurationSection modulesSection =
                    applicationHostConfig.GetSection("system.webServer/modules");
                ConfigurationElementCollection modulesCollection = modulesSection.GetCollection();
                // Opens its own ServerManager internally; only the site name is used here, to
                // build location paths.
                Site rootSite = findRootSite();
                string rootSiteName = rootSite.Name;
                // createElement first removes any module with the same name, so reinstalling
                // replaces the entry instead of adding a duplicate. The type is the
                // assembly-qualified name of AuthenticationModule, which matches the assembly
                // placed in the GAC.
                ConfigurationElement module = createElement(modulesCollection, Resource.ConfigModuleName,
                    typeof(AuthenticationModule).AssemblyQualifiedName);
                // With this precondition IIS loads the module only in application pools running
                // CLR version 4.0.
                module["precondition"] = "runtimeVersionv4.0";

                ConfigurationSection authenticationSection =
                    applicationHostConfig.GetSection("system.webServer/security/authentication/TorlatixFlexiCaptureAuthentication11");
                // Turns the custom authentication off globally, so only the locations enabled
                // explicitly below use it.
                authenticationSection[enabledAttribute] = false;

                // Passing a location path makes GetSection write into a location element for that
                // path in applicationHost.config. restoreApplicationHostConfig later removes these
                // location elements by the same paths.
                ConfigurationSection serverExternalAuthenticationSection =
                    applicationHostConfig.GetSection("system.webServer/security/authentication/TorlatixFlexiCaptureAuthentication11",
                    rootSiteName + "/FlexiCapture11/Server/WebServicesExternal.dll");
                // For the external web service DLL, the custom scheme becomes the only active one:
                // Windows and Basic authentication are disabled on the following lines.
                serverExternalAuthenticationSection[enabledAttribute] = true;
                ConfigurationSection serverExternalWindowsAuthSection =
                    applicationHostConfig.GetSection("system.webServer/security/authentication/windowsAuthentication",
                    rootSiteName + "/FlexiCapture11/Server/WebServicesExternal.dll");
                serverExternalWindowsAuthSection[enabledAttribute] = false;
                ConfigurationSection serverExternalBasicAuthSection =
                    applicationHostConfig.GetSection("system.webServer/security/authentication/basicAuthentication",
                    rootSiteName + "/FlexiCapture11/Server/WebServicesExternal.dll");
                serverExternalBasicAuthSection[enabledAttribute] = false;

                // The same three settings are repeated for the MobileApp folder. The location path
                // here ends with a slash, while the restore removes the path without the slash.
                serverExternalAuthenticationSection =
                    applicationHostConfig.GetSection("system.webServer/security/authentication/TorlatixFlexiCaptureAuthentication11",
                    rootSiteName + "/FlexiCapture11/Server/MobileApp/");
                serverExternalAuthenticationSection[enabledAttribute] = true;
                serverExternalWindowsAuthSection =
                    applicationHostConfig.GetSection("system.webServer/security/authentication/windowsAuthentication",
                    rootSiteName + "/FlexiCapture11/Server/MobileApp/");
                serverExternalWindowsAuthSection[enabledAttribute] = false;
                serverExternalBasicAuthSection =
                    applicationHostConfig.GetSection("system.webServer/security/authentication/basicAuthentication",
                    rootSiteName + "/FlexiCapture11/Server/MobileApp/");
                serverExternalBasicAuthSection[enabledAttribute] = false;

                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Restores ApplicationHost.config.
        /// </summary>
        private static void restoreApplicationHostConfig()
        {
            try
            {
                using (var manager = new ServerManager())
                {
                    Configuration applicationHostConfig = manager.GetApplicationHostConfiguration();
                    Site rootSite = findRootSite();
                    string rootSiteName = rootSite.Name;
                    // Deleting the location elements drops all per-path authentication overrides
                    // written by modifyApplicationHostConfig in one call.
                    applicationHostConfig.RemoveLocationPath(rootSiteName + "/FlexiCapture11/Server/WebServicesExternal.dll");
                    applicationHostConfig.RemoveLocationPath(rootSiteName + "/FlexiCapture11/Server/MobileApp");

                    // Reverting the global section is wrapped separately so that a failure there
                    // still lets the module entry be removed and committed.
                    try
                    {
                        ConfigurationSection authenticationSection =
                            applicationHostConfig.GetSection("system.webServer/security/authentication/TorlatixFlexiCaptureAuthentication11");
                        // RevertToParent drops the settings written at this level, which discards
                        // the global enabled=false.
                        authenticationSection.RevertToParent();
                    }
                    catch (Exception)
                    { }

                    ConfigurationSection modulesSection =
                        applicationHostConfig.GetSection("system.webServer/modules");
                    ConfigurationElementCollection modulesCollection = modulesSection.GetCollection();
                    // Removes only the first module whose name matches; nothing happens if the
                    // module is not registered.
                    deleteElement(modulesCollection, Resource.ConfigModuleName);

                    manager.CommitChanges();
                }
                // Runs after the commit and opens its own ServerManager, so the section definition
                // is deleted only once no configuration entries still use it.
                removeAutenticationSectionModification();
            }
            catch (Exception e)
            {
                Console.WriteLine("Installation failed");
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Modifies AdministrationConfig.
        /// </summary>
        private static void modifyAdministrationConfig()
        {
            using (var manager = new ServerManager())
            {
                Configuration administrationConfig = manager.GetAdministrationConfiguration();

                ConfigurationSection moduleProvidersSection =
                  administrationConfig.GetSection("moduleProviders");
                ConfigurationElementCollection moduleProvidersCollection = moduleProvidersSection.GetCollection();
                // On Windows 8 and later the provider type comes from this assembly. Earlier
                // versions use the type from the Net20 assembly instead.
                if (isWindows8())
                {
                    createElement(moduleProvidersCollection,
                        Resource.ConfigModuleProviderName,
                        typeof(Management.CustomAuthenticationModuleProvider).AssemblyQualifiedName);
                }
                else
                {
                    // Assembly.LoadFrom reads the Net20 file from the startup folder only to
                    // obtain the provider's assembly-qualified name. If the type is not found,
                    // GetType returns null and reading AssemblyQualifiedName throws, which aborts
                    // this step before commit.
                    var net20Dll = Assembly.LoadFrom(Path.Combine(System.Windows.Forms.Application.StartupPath, "Torlatix.FlexiCapture.Authentication.Net20.dll"));
                    string providerName = net20Dll.GetType("Torlatix.FlexiCapture.Authentication.Net20.Management.CustomAuthenticationModuleProvider").AssemblyQualifiedName;
                    createElement(moduleProvidersCollection,
                        Resource.ConfigModuleProviderName, providerName);
                }

                ConfigurationSection adminModulesSection =
                  administrationConfig.GetSection("modules");
                ConfigurationElementCollection adminModulesCollection = adminModulesSection.GetCollection();
                // The modules entry has only a name and no type; createElement leaves type unset
                // when it is null.
                createElement(adminModulesCollection, Resource.ConfigAdminModuleName);
                
                manager.CommitChanges();
            }
        }

        private static void configureApplicationServerHandler()
        {
            using (var manager = new ServerManager())
            {
                //Configuring Handlers in Web.config file for Application server
                Site rootSite = findRootSite();
                string rootSiteName = rootSite.Name;
                // Opens the web.config of the Server application itself, so the handler and error
                // settings below apply only to that application and its children.
                Configuration asWebConfig = manager.GetWebConfiguration(rootSiteName, "/FlexiCapture11/Server");

                ConfigurationSection handlersSection = asWebConfig.GetSection("system.webServer/handlers");
                ConfigurationElementCollection handlersCollection = handlersSection.GetCollection();

                // Clears all handler entries at this level so the single wildcard mapping added
                // below is the only one declared here.
                handlersCollection.Clear();
                Application application = findAppServerApplication(rootSite);
                // findRootSite already required this application, so this check is a second guard
                // that throws if the site has no Server application.
                if (application == null)
                {
                    throw new ApplicationException("Server application is not found");
                }
                // VirtualDirectories[0] is the application's root virtual directory; the handler
                // runs IsapiLoader.dll from its physical folder.
                string virtualDirectory = Path.Combine(application.VirtualDirectories[0].PhysicalPath, "IsapiLoader.dll");

                ConfigurationElement addElement = handlersCollection.CreateElement("add");
                addElement["name"] = "TORLATIX FlexiCapture 11 WebService";
                // Path and verb "*" send every request for every verb to the ISAPI module.
                addElement["path"] = "*";
                addElement["verb"] = "*";
                // bitness32 limits the handler to 32-bit application pools, so IsapiLoader.dll
                // must be a 32-bit DLL.
                addElement["preCondition"] = "bitness32";
                addElement["modules"] = "IsapiModule";
                addElement["scriptProcessor"] = virtualDirectory;
                // A limit of 0 turns off response buffering for this handler.
                addElement["responseBufferLimit"] = 0;
                handlersCollection.Add(addElement);

                // Add IsapiLoader.dll file as granted ISAPI or CGI Web Service Extension
                Configuration applicationHostConfig = manager.GetApplicationHostConfiguration();
                ConfigurationSection isapiCgiRestrictionSection = applicationHostConfig.GetSection("system.webServer/security/isapiCgiRestriction");
                ConfigurationElementCollection isapiCgiRestrictionCollection = isapiCgiRestrictionSection.GetCollection();

                // IIS refuses to run an ISAPI DLL that is not listed as allowed in
                // isapiCgiRestriction. The loop looks for an existing entry whose path matches,
                // ignoring case, so reruns do not add duplicate entries.
                var isUsedIsapiLoaderAllowed = false;
                foreach (ConfigurationElement element in isapiCgiRestrictionCollection)
                {
                    // The cast assumes every restriction entry has a path attribute.
                    if (((string)element["path"]).Equals(virtualDirectory, StringComparison.OrdinalIgnoreCase))
                    {
                        isUsedIsapiLoaderAllowed = true;
                        break;
                    }
                }

                if (!isUsedIsapiLoaderAllowed)
                {
                    ConfigurationElement usedIsapiLoader = isapiCgiRestrictionCollection.CreateElement("add");
                    usedIsapiLoader["path"] = virtualDirectory;
                    usedIsapiLoader["description"] = "TORLATIX FlexiCapture 11 WebService";
                    usedIsapiLoader["allowed"] = true;
                    isapiCgiRestrictionCollection.Add(usedIsapiLoader);
                }
                
                //Error codes for Application server
                ConfigurationSection asHttpErrorsSection = asWebConfig.GetSection("system.webServer/httpErrors");
                // Detailed mode returns full error responses from the Server application, not
                // custom pages.
                asHttpErrorsSection.Attributes["errorMode"].Value = "Detailed";
                // After clearing, a remove entry for status 401 with substatus -1 (all
                // substatuses) cancels any 401 error page inherited from the parent, such as the
                // 401 redirect modifyRootWebConfig adds. The service then returns the 401 itself.
                asHttpErrorsSection.GetCollection().Clear();
                ConfigurationElement errorSection = asHttpErrorsSection.GetCollection().CreateElement("remove");
                errorSection["statusCode"] = 401;
                errorSection["subStatusCode"] = -1;
                // GetCollection is called several times; each call works on the same httpErrors
                // collection of this section.
                asHttpErrorsSection.GetCollection().Add(errorSection);

                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Modifies Web.config of ScanStation Install Folder
        /// </summary>
        private static void modifyScanStationInstallWebConfig()
        {
            using (var manager = new ServerManager())
            {
                //Configuring Handlers in Web.config file for Scan Station Install Web
                Site rootSite = findRootSite();
                string rootSiteName = rootSite.Name;
                Configuration scanStationWebConfig = manager.GetWebConfiguration(rootSiteName, "/FlexiCapture11/Monitoring/ScanStationInstall");

                ConfigurationSection ssHandlersSection = scanStationWebConfig.GetSection("system.webServer/handlers");
                ConfigurationElementCollection ssHandlersCollection = ssHandlersSection.GetCollection();
                // Clearing the collection removes entries at this level, and the clear element
                // added next also drops every handler inherited from parent configuration.
                ssHandlersCollection.Clear();

                ConfigurationElement ssClear = ssHandlersCollection.CreateElement("clear");
                ssHandlersCollection.Add(ssClear);

                // The only handler left serves static files, default documents and directory
                // listings. resourceType Either matches both files and directories, and
                // requireAccess Read needs only read permission.
                ConfigurationElement ssAddElement = ssHandlersCollection.CreateElement("add");
                ssAddElement["name"] = "StaticFile";
                ssAddElement["path"] = "*";
                ssAddElement["verb"] = "*";
                ssAddElement["modules"] = "StaticFileModule,DefaultDocumentModule,DirectoryListingModule";
                ssAddElement["resourceType"] = "Either";
                ssAddElement["requireAccess"] = "Read";
                ssHandlersCollection.Add(ssAddElement);

                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Restores AdministrationConfig.
        /// </summary>
        private static void restoreAdministrationConfig()
        {
            try
            {
                using (var manager = new ServerManager())
                {
                    Configuration administrationConfig = manager.GetAdministrationConfiguration();

                    ConfigurationSection moduleProvidersSection =
                      administrationConfig.GetSection("moduleProviders");
                    ConfigurationElementCollection moduleProvidersCollection = moduleProvidersSection.GetCollection();
                    // Deletes the provider and admin module entries by the names Install used. If
                    // an entry is absent, deleteElement does nothing.
                    deleteElement(moduleProvidersCollection, Resource.ConfigModuleProviderName);

                    ConfigurationSection adminModulesSection =
                      administrationConfig.GetSection("modules");
                    ConfigurationElementCollection adminModulesCollection = adminModulesSection.GetCollection();
                    deleteElement(adminModulesCollection, Resource.ConfigAdminModuleName);
                    
                    manager.CommitChanges();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Installation failed");
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Modifies web.config of /FlexiCapture11.
        /// </summary>
        private static void modifyRootWebConfig()
        {
            using (var manager = new ServerManager())
            {
                Site rootSite = findRootSite();
                string rootSiteName = rootSite.Name;
                Configuration flexCaptureConfig = manager.GetWebConfiguration(rootSiteName, "/FlexiCapture11");

                ConfigurationSection httpErrorsSection =
                    flexCaptureConfig.GetSection("system.webServer/httpErrors");
                // Custom error mode makes IIS show the configured pages instead of its own error
                // responses.
                httpErrorsSection["errorMode"] = "Custom";
                // The collection is cleared first, so the redirects added next are the only error
                // entries at this level and reruns do not stack duplicates.
                httpErrorsSection.GetCollection().Clear();
                // Sends 401, 403 and 404 responses under the root application to the Login
                // application's PersonalPage.aspx.
                addRedirectForRootWithLogin(ref httpErrorsSection);

                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Restores web.config of /FlexiCapture11.
        /// </summary>
        private static void restoreRootWebConfig()
        {
            using (var manager = new ServerManager())
            {
                Site rootSite = findRootSite();
                string rootSiteName = rootSite.Name;
                Configuration flexCaptureConfig = manager.GetWebConfiguration(rootSiteName, "/FlexiCapture11");

                ConfigurationSection httpErrorsSection =
                    flexCaptureConfig.GetSection("system.webServer/httpErrors");
                // Restore leaves Custom mode on and swaps the Login redirects for redirects to the
                // Monitoring home page. No 401 entry is added back.
                httpErrorsSection["errorMode"] = "Custom";
                httpErrorsSection.GetCollection().Clear();
                addRedirectForRootWithoutLogin(ref httpErrorsSection);

                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Modifies web.config of /FlexiCapture11/Monitoring.
        /// </summary>
        private static void modifyMonitoringWebConfig()
        {
            using (var manager = new ServerManager())
            {
                Site rootSite = findRootSite();
                string rootSiteName = rootSite.Name;
                Configuration monitoringConfig = manager.GetWebConfiguration(rootSiteName, "/FlexiCapture11/Monitoring");

                ConfigurationSection authenticationForMonitoringSection =
                    monitoringConfig.GetSection("system.webServer/security/authentication/TorlatixFlexiCaptureAuthentication11");
                // Makes the custom scheme the only authentication for Monitoring. Windows, Basic
                // and anonymous authentication are all turned off here, and selected paths are
                // reopened further below.
                authenticationForMonitoringSection[enabledAttribute] = true;
                ConfigurationSection windowsAuthForMonitoringSection =
                    monitoringConfig.GetSection("system.webServer/security/authentication/windowsAuthentication");
                windowsAuthForMonitoringSection[enabledAttribute] = false;
                ConfigurationSection basicAuthForMonitoringSection =
                    monitoringConfig.GetSection("system.webServer/security/authentication/basicAuthentication");
                basicAuthForMonitoringSection[enabledAttribute] = false;
                ConfigurationSection anonAuthForMonitoringSection =
                    monitoringConfig.GetSection("system.webServer/security/authentication/anonymousAuthentication");
                anonAuthForMonitoringSection[enabledAttribute] = false;

                // Configure to display cutom error pages
                ConfigurationSection monitoringErrorsSection =
                    monitoringConfig.GetSection("system.web/customErrors");
                // Turns on ASP.NET custom errors for Monitoring, separately from the IIS
                // httpErrors section configured next.
                monitoringErrorsSection["mode"] = "On";

                // Redirect error pages to login page if unauthenticated user try to access monitoring
                ConfigurationSection httpErrorsSection =
                    monitoringConfig.GetSection("system.webServer/httpErrors");
                httpErrorsSection["errorMode"] = "Custom";
                // Clears inherited and earlier entries, then maps 401 to a redirect to the login
                // page with a monitoring query string. The 403 and 404 redirects are added right
                // after.
                httpErrorsSection.GetCollection().Clear();
                ConfigurationElement errorSection = httpErrorsSection.GetCollection().CreateElement("error");
                errorSection["statusCode"] = 401;
                errorSection["path"] = "/FlexiCapture11/Login/Login.aspx?monitoring";
                errorSection["responseMode"] = "Redirect";
                httpErrorsSection.GetCollection().Add(errorSection);
                addRedirectForMonitoring(ref httpErrorsSection);

                // DBConnection.aspx gets its own location element: the custom scheme is off there
                // and Windows and Basic authentication are on, so this page uses standard
                // credentials instead of the custom login.
                ConfigurationSection authenticationForDBConSection =
                    monitoringConfig.GetSection("system.webServer/security/authentication/TorlatixFlexiCaptureAuthentication11", dbConnectionPagePath);
                authenticationForDBConSection["enabled"] = false;
                ConfigurationSection windowsAuthForDBConSection =
                    monitoringConfig.GetSection("system.webServer/security/authentication/windowsAuthentication", dbConnectionPagePath);
                windowsAuthForDBConSection["enabled"] = true;
                ConfigurationSection basicAuthForDBConSection =
                    monitoringConfig.GetSection("system.webServer/security/authentication/basicAuthentication", dbConnectionPagePath);
                basicAuthForDBConSection["enabled"] = true;


                // Allowing anonymous access for some folders and resources
                allowAnonymousAccess(webResourcePath, monitoringConfig);
                allowAnonymousAccess(imagesPath, monitoringConfig);
                allowAnonymousAccess(menuStylePath, monitoringConfig);
                allowAnonymousAccess(mainPageStylePath, monitoringConfig);
                allowAnonymousAccess(styleSheetPath, monitoringConfig);
                allowAnonymousAccess(scanStationInstallPath, monitoringConfig);

                // Removing the 401 error redirect for DBConnection.aspx
                ConfigurationSection httpErrorsDBCon =
                    monitoringConfig.GetSection("system.webServer/httpErrors", dbConnectionPagePath);
                ConfigurationElement dbConSection = httpErrorsDBCon.GetCollection().CreateElement("remove");
                dbConSection["statusCode"] = 401;
                dbConSection["subStatusCode"] = -1;
                httpErrorsDBCon.GetCollection().Add(dbConSection);

                ConfigurationSection monitoringAppSettingsSection =
                    monitoringConfig.GetSection("appSettings");
                // Sets ShowCustomAuthenticationUI to "true" in the first matching appSettings
                // entry. An entry is added only when none exists, so reruns do not create
                // duplicates.
                var isElementPresent = false;

                foreach (ConfigurationElement element in monitoringAppSettingsSection.GetCollection())
                {
                    if ((string)element["key"] == "ShowCustomAuthenticationUI")
                    {
                        element["value"] = "true";
                        isElementPresent = true;
                        break;
                    }
                }

                if (!isElementPresent)
                {
                    ConfigurationElement element = monitoringAppSettingsSection.GetCollection().CreateElement("add");
                    element["key"] = "ShowCustomAuthenticationUI";
                    element["value"] = "true";
                    monitoringAppSettingsSection.GetCollection().Add(element);
                }

                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Modifies Errors pages of ScanStation Install Folder
        /// </summary>
        private static void modifyScanStationInstallFolderErrorPages()
        {
            using (var manager = new ServerManager())
            {
                //Configuring Error pages For ScanStation Install
                Site rootSite = findRootSite();
                string rootSiteName = rootSite.Name;
                // Opens the web.config of the ScanStationInstall folder below Monitoring, not
                // Monitoring's own file.
                Configuration monitoringConfig = manager.GetWebConfiguration(rootSiteName, "/FlexiCapture11/Monitoring/ScanStationInstall");

                ConfigurationSection httpErrorsSection =
                    monitoringConfig.GetSection("system.webServer/httpErrors");

                // Without this remove entry the folder would inherit Monitoring's 401 redirect to
                // the login page. Removing it here lets the folder, which allowAnonymousAccess
                // opens to anonymous users, answer normally.
                httpErrorsSection.GetCollection().Clear();
                ConfigurationElement errorSection = httpErrorsSection.GetCollection().CreateElement("remove");
                errorSection["statusCode"] = 401;
                errorSection["subStatusCode"] = -1;
                httpErrorsSection.GetCollection().Add(errorSection);

                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Writes two settings into the location element for sectionPath: the custom scheme off and
        /// anonymous authentication on. Windows and Basic are left as inherited. Nothing is
        /// committed here; the caller's CommitChanges saves it.
        /// </summary>
        private static void allowAnonymousAccess(string sectionPath, Configuration webConfig)
        {
            ConfigurationSection authenticationForDBConSection =
                        webConfig.GetSection("system.webServer/security/authentication/TorlatixFlexiCaptureAuthentication11", sectionPath);
            authenticationForDBConSection[enabledAttribute] = false;
            ConfigurationSection anonAuthForDBConSection =
                webConfig.GetSection("system.webServer/security/authentication/anonymousAuthentication", sectionPath);
            anonAuthForDBConSection[enabledAttribute] = true;
        }

        /// <summary>
        /// Restores web.config of /FlexiCapture11/Monitoring.
        /// </summary>
        private static void restoreMonitoringWebConfig()
        {
            try
            {
                using (var manager = new ServerManager())
                {
                    Site rootSite = findRootSite();
                    string rootSiteName = rootSite.Name;
                    Configuration monitoringConfig = manager.GetWebConfiguration(rootSiteName, "/FlexiCapture11/Monitoring");

                    ConfigurationSection authenticationForMonitoringSection =
                        monitoringConfig.GetSection("system.webServer/security/authentication/TorlatixFlexiCaptureAuthentication11");
                    // Reverting the custom section removes Monitoring's own enabled=true. Windows
                    // and Basic authentication are switched back on, and anonymous authentication
                    // stays off.
                    authenticationForMonitoringSection.RevertToParent();
                    ConfigurationSection windowsAuthForMonitoringSection =
                        monitoringConfig.GetSection("system.webServer/security/authentication/windowsAuthentication");
                    windowsAuthForMonitoringSection[enabledAttribute] = true;
                    ConfigurationSection basicAuthForMonitoringSection =
                        monitoringConfig.GetSection("system.webServer/security/authentication/basicAuthentication");
                    basicAuthForMonitoringSection[enabledAttribute] = true;
                    ConfigurationSection anonAuthForMonitoringSection =
                        monitoringConfig.GetSection("system.webServer/security/authentication/anonymousAuthentication");
                    anonAuthForMonitoringSection[enabledAttribute] = false;

                    // Redirect to custom error pages
                    ConfigurationSection httpErrorsSection =
                        monitoringConfig.GetSection("system.webServer/httpErrors");
                    // Rebuilds the error list with only the 403 and 404 redirects. The 401 login
                    // redirect is dropped, and errorMode and customErrors are left as Install set
                    // them.
                    httpErrorsSection.GetCollection().Clear();
                    addRedirectForMonitoring(ref httpErrorsSection);

                    // Removing each location element discards every per-path override Install
                    // wrote for that path in one call, including the DBConnection.aspx
                    // authentication and 401 settings.
                    monitoringConfig.RemoveLocationPath(dbConnectionPagePath);
                    monitoringConfig.RemoveLocationPath(webResourcePath);
                    monitoringConfig.RemoveLocationPath(imagesPath);
                    monitoringConfig.RemoveLocationPath(menuStylePath);
                    monitoringConfig.RemoveLocationPath(mainPageStylePath);
                    monitoringConfig.RemoveLocationPath(styleSheetPath);
                    monitoringConfig.RemoveLocationPath(scanStationInstallPath);

                    ConfigurationSection monitoringAppSettingsSection =
                        monitoringConfig.GetSection("appSettings");

                    // The setting is set to "false" rather than deleted. Without a break, every
                    // entry with this key is changed.
                    foreach (ConfigurationElement element in monitoringAppSettingsSection.GetCollection())
                    {
                        if ((string)element["key"] == "ShowCustomAuthenticationUI")
                        {
                            element["value"] = "false";
                        }
                    }

                    manager.CommitChanges();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Installation failed");
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Unblocks TorlatixFlexiCaptureAuthentication section for modification.
        /// </summary>
        private static void allowAutenticationSectionModification()
        {
            using (var manager = new ServerManager())
            {
                Configuration appHostConfig = manager.GetApplicationHostConfiguration();

                // Walks system.webServer, then security, then authentication to reach the section
                // definitions. An indexer on a missing group returns null, and the next access
                // then throws.
                SectionGroup webServerSectionGroup = appHostConfig.RootSectionGroup.SectionGroups["system.webServer"];
                SectionGroup securitySectionGroup = webServerSectionGroup.SectionGroups["security"];
                SectionGroup authenticationSectionGroup = securitySectionGroup.SectionGroups["authentication"];
                SectionDefinition customAuthenticationSection = authenticationSectionGroup.Sections[Resource.AuthenticationConfigSectionName];
                // The definition is added if missing, which matches the schema file that
                // copySchemaFile places for this section name.
                if (customAuthenticationSection == null)
                {
                    customAuthenticationSection = authenticationSectionGroup.Sections.Add(Resource.AuthenticationConfigSectionName);
                }
                // Allow with Everywhere lets location elements in applicationHost.config and
                // web.config files set this section. The Install steps need that for their
                // per-path authentication settings.
                customAuthenticationSection.OverrideModeDefault = "Allow";
                customAuthenticationSection.AllowDefinition = "Everywhere";

                // The built-in authentication sections are unlocked only when their definitions
                // exist, so a server without one of these features installed is skipped instead of
                // failing.
                SectionDefinition windowsAuthenticationSection = authenticationSectionGroup.Sections["windowsAuthentication"];
                if (windowsAuthenticationSection != null)
                {
                    windowsAuthenticationSection.OverrideModeDefault = "Allow";
                    windowsAuthenticationSection.AllowDefinition = "Everywhere";
                }

                SectionDefinition basicAuthenticationSection = authenticationSectionGroup.Sections["basicAuthentication"];
                if (basicAuthenticationSection != null)
                {
                    basicAuthenticationSection.OverrideModeDefault = "Allow";
                    basicAuthenticationSection.AllowDefinition = "Everywhere";
                }

                SectionDefinition anonymousAuthenticationSection = authenticationSectionGroup.Sections["anonymousAuthentication"];
                if (anonymousAuthenticationSection != null)
                {
                    anonymousAuthenticationSection.OverrideModeDefault = "Allow";
                    anonymousAuthenticationSection.AllowDefinition = "Everywhere";
                }

                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Unblocks HttpErrors section for modification.
        /// </summary>
        private static void allowHttpErrorsSectionModification()
        {
            using (var manager = new ServerManager())
            {
                Configuration appHostConfig = manager.GetApplicationHostConfiguration();

                SectionGroup webServerSectionGroup = appHostConfig.RootSectionGroup.SectionGroups["system.webServer"];
                // No null check here: if httpErrors is not defined, setting OverrideModeDefault
                // throws and CommonPart stops.
                SectionDefinition httpErrorsSection = webServerSectionGroup.Sections["httpErrors"];
                httpErrorsSection.OverrideModeDefault = "Allow";
                httpErrorsSection.AllowDefinition = "Everywhere";

                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Prevents TorlatixFlexiCaptureAuthentication section from modification.
        /// </summary>
        private static void removeAutenticationSectionModification()
        {
            using (var manager = new ServerManager())
            {
                Configuration appHostConfig = manager.GetApplicationHostConfiguration();

                SectionGroup webServerSectionGroup = appHostConfig.RootSectionGroup.SectionGroups["system.webServer"];
                SectionGroup securitySectionGroup = webServerSectionGroup.SectionGroups["security"];
                SectionGroup authenticationSectionGroup = securitySectionGroup.SectionGroups["authentication"];
                SectionDefinition customAuthenticationSection = authenticationSectionGroup.Sections[Resource.AuthenticationConfigSectionName];
                // Only the custom section definition is removed. The unlocked built-in
                // authentication and httpErrors definitions keep Allow and Everywhere.
                if (customAuthenticationSection != null)
                {
                    authenticationSectionGroup.Sections.Remove(Resource.AuthenticationConfigSectionName);
                }

                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Removes element from collection.
        /// </summary>
        private static void deleteElement(ConfigurationElementCollection collection, string name)
        {
            // Compares the name attribute exactly and removes only the first match. Breaking right
            // after Remove means the loop never continues over a collection that has just changed.
            foreach (ConfigurationElement element in collection)
            {
                if ((string)element.Attributes["name"].Value == name)
                {
                    collection.Remove(element);
                    break;
                }
            }
        }

        /// <summary>
        /// Creates the element.
        /// </summary>
        private static ConfigurationElement createElement(
            ConfigurationElementCollection collection, string name, string type = null)
        {
            // Deleting first makes the call idempotent. For example, calling it twice with the
            // same name leaves one add element, not two.
            deleteElement(collection, name);
            ConfigurationElement element = collection.CreateElement("add");
            element["name"] = name;
            // When type is null, the element gets only a name, as for the admin modules entry.
            if (type != null)
            {
                element["type"] = type;
            }
            collection.Add(element);
            return element;
        }

        /// <summary>
        /// Finds the root web site.
        /// </summary>
        private static Site findRootSite()
        {
            // Sites are checked in the order ServerManager lists them, and the first site
            // containing an application at exactly /FlexiCapture11/Server wins. Callers use only
            // the returned site's Name with their own ServerManager.
            using (var manager = new ServerManager())
            {
                foreach (Site site in manager.Sites)
                {
                    if (findAppServerApplication(site) != null)
                    {
                        return site;
                    }
                }
            }
            // Reached when no site has the Server application, and every install or uninstall step
            // that needs the site then fails.
            throw new ApplicationException("FlexiCapture site is not found");
        }

        /// <summary>
        /// Find the application with path = "/FlexiCapture11/Server"
        /// </summary>
        private static Application findAppServerApplication(Site site)
        {
            foreach (Application app in site.Applications)
            {
                // Exact, case-sensitive comparison: a path that differs only in letter case is not
                // found.
                if (app.Path == "/FlexiCapture11/Server")
                {
                    return app;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks if current OS is Windows 8 or a higher version.
        /// </summary>
        private static bool isWindows8()
        {
            var version = Environment.OSVersion.Version;
            var major = version.Major;
            var minor = version.Minor;
            // Windows 8 reports version 6.2. For example, 6.1 gives false, 6.2 or 6.3 gives true,
            // and 10.0 gives true through major > 6.
            return major == 6 && minor >= 2 || major > 6;
        }

        private static string bytesToHexString(byte[] bytes)
        {
            // Each byte becomes two uppercase hex digits, so the result is twice the byte count
            // long. For example, bytes 0x0A and 0xFF give "0AFF".
            StringBuilder result = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                result.Append(String.Format("{0:X2}", bytes[i]));
            }

            return result.ToString();
        }

        private static string createKey(int keyLength)
        {
            // Fills the buffer from the cryptographic random number generator and returns it as
            // hex. keyLength counts bytes, not characters.
            RNGCryptoServiceProvider random = new System.Security.Cryptography.RNGCryptoServiceProvider();
            byte[] buffer = new byte[keyLength];
            random.GetBytes(buffer);
            return bytesToHexString(buffer);
        }

        //Generates machine Key for every established app(all subapplications)
        private static void generateMachineKeys()
        {
            // 24 random bytes give a 48-character decryption key, and 64 bytes give a
            // 128-character validation key.
            string decriptKey = createKey(24);
            string validationKey = createKey(64);
            // The same pair goes to every application, so each one can validate and decrypt data
            // the others protect with machineKey.
            writeMachineKeys(decriptKey, validationKey);
        }

        private static void writeMachineKeys(string decryptKey, string validationKey)
        {
            using (var manager = new ServerManager())
            {
                Site rootSite = findRootSite();
                string rootSiteName = rootSite.Name; //"Default Web Site";

                //Common Machine Keys
                string apllicationsPath = "/FlexiCapture11/Monitoring";
                // Each application's web.config is changed through the shared manager, and nothing
                // is saved until the single CommitChanges after the last application.
                writeMachineKeysToApp(decryptKey, validationKey, manager, rootSiteName, apllicationsPath);
                apllicationsPath = "/FlexiCapture11/Server";
                writeMachineKeysToApp(decryptKey, validationKey, manager, rootSiteName, apllicationsPath);
                apllicationsPath = "/FlexiCapture11/Login";
                writeMachineKeysToApp(decryptKey, validationKey, manager, rootSiteName, apllicationsPath);
                apllicationsPath = "/FlexiCapture11/Capture";
                writeMachineKeysToApp(decryptKey, validationKey, manager, rootSiteName, apllicationsPath);
                apllicationsPath = "/FlexiCapture11/Verification";
                writeMachineKeysToApp(decryptKey, validationKey, manager, rootSiteName, apllicationsPath);
                apllicationsPath = "/FlexiCapture11/DataVerification";
                writeMachineKeysToApp(decryptKey, validationKey, manager, rootSiteName, apllicationsPath);
                apllicationsPath = "/FlexiCapture11/Scanning";
                writeMachineKeysToApp(decryptKey, validationKey, manager, rootSiteName, apllicationsPath);
                manager.CommitChanges();
            }
        }

        private static void writeMachineKeysToApp(string decryptKey, string validationKey, ServerManager serverManager, 
            string siteName, string appFolder)
        {
            try
            {
                // Any exception for one application, such as a missing application path, is
                // ignored. The remaining applications still get their keys, and that one keeps its
                // old settings.
                var webConfig = serverManager.GetWebConfiguration(siteName, appFolder);
                var machineKeySection = webConfig.GetSection("system.web/machineKey");
                machineKeySection["decryption"] = "Auto";
                machineKeySection["decryptionKey"] = decryptKey;
                machineKeySection["validation"] = "SHA1";
                machineKeySection["validationKey"] = validationKey;
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Creates Element for file error
        /// </summary>
        private static void addRedirectForMonitoring(ref ConfigurationSection httpErrorsSection)
        {
            // Adds 403 and 404 redirects to Monitoring's own pages. Used both by Install, after
            // its 401 login entry, and by restore.
            addRedirectPageOnError(ref httpErrorsSection, 403, -1, "/FlexiCapture11/Monitoring/AccessDenied.aspx");
            addRedirectPageOnError(ref httpErrorsSection, 404, -1, "/FlexiCapture11/Monitoring/PageNotFound.aspx");
        }

        private static void addRedirectForRootWithLogin(ref ConfigurationSection httpErrorsSection)
        {
            // All three codes lead to the same Login page.
            addRedirectPageOnError(ref httpErrorsSection, 401, -1, "/FlexiCapture11/Login/PersonalPage.aspx");
            addRedirectPageOnError(ref httpErrorsSection, 403, -1, "/FlexiCapture11/Login/PersonalPage.aspx");
            addRedirectPageOnError(ref httpErrorsSection, 404, -1, "/FlexiCapture11/Login/PersonalPage.aspx");
        }

        private static void addRedirectForRootWithoutLogin(ref ConfigurationSection httpErrorsSection)
        {
            addRedirectPageOnError(ref httpErrorsSection, 403, -1, "/FlexiCapture11/Monitoring/Home.aspx");
            addRedirectPageOnError(ref httpErrorsSection, 404, -1, "/FlexiCapture11/Monitoring/Home.aspx");
        }

        private static void addRedirectPageOnError(ref ConfigurationSection httpErrorsSection,
                                    int code, int subcode, string url)
        {
            // Each call appends one error element and does not remove an existing entry for the
            // same code. Callers clear the collection first so each code appears only once.
            ConfigurationElement errorSection = httpErrorsSection.GetCollection().CreateElement("error");
            errorSection["statusCode"] = code;
            // A substatus of -1 matches every substatus of the code, and Redirect mode sends the
            // client to the path instead of serving that page in place.
            errorSection["subStatusCode"] = subcode;
            errorSection["path"] = url;
            errorSection["responseMode"] = "Redirect";
            httpErrorsSection.GetCollection().Add(errorSection);
        }

        #endregion
    }
}
