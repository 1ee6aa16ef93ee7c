// Stand-in for IIS's integrated pipeline, in which request headers are writable:
// Mono's HttpRequest.Headers throws PlatformNotSupportedException on Add.
namespace System.Web
{
    using System.Collections.Specialized;
    using System.Reflection;

    /// <summary>
    /// Makes Request.Headers writable at BeginRequest.
    /// </summary>
    public class IntegratedPipelineModule : IHttpModule
    {
        private static readonly FieldInfo headersField =
            typeof(HttpRequest).GetField("headers", BindingFlags.Instance | BindingFlags.NonPublic);

        public void Init(HttpApplication context)
        {
            context.BeginRequest += (sender, e) =>
            {
                HttpRequest request = ((HttpApplication)sender).Request;
                headersField.SetValue(request, new NameValueCollection(request.Headers));
            };
        }

        public void Dispose()
        {
        }
    }
}
