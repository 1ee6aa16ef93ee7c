// Stand-in for Microsoft.Web.Administration's WebConfigurationManager: the configuration in effect
// for a request, as IIS merges it from applicationHost.config and the application's web.config.
namespace Microsoft.Web.Administration
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Web;
    using System.Xml;

    /// <summary>
    /// Reads configuration sections for a request.
    /// </summary>
    public static class WebConfigurationManager
    {
        /// <summary>
        /// Gets the section in effect for the request: applicationHost.config's section, then its location
        /// paths at or above "site/request path", then the application's web.config and its location paths
        /// at or above the request's path within the application; the most specific attribute wins.
        /// </summary>
        public static ConfigurationSection GetSection(HttpContext context, string sectionPath, Type type)
        {
            HttpRequest request = context.Request;
            var manager = new ServerManager();
            Site site = manager.Sites.First(s => s.Applications.Any(a => a.Path == request.ApplicationPath));
            var elements = new List<XmlElement>();
            manager.GetApplicationHostConfiguration().Collect(elements, sectionPath, site.Name + request.Path);
            manager.Open(Path.Combine(request.PhysicalApplicationPath, "web.config"))
                .Collect(elements, sectionPath, request.Path.Substring(request.ApplicationPath.Length).TrimStart('/'));
            var section = (ConfigurationSection)Activator.CreateInstance(type);
            section.Schema = manager.FindSchema(sectionPath);
            section.Inherited = Enumerable.Reverse(elements).ToList();
            return section;
        }
    }
}
