// Stand-in for ASP.NET health monitoring's audit events (System.Web.dll), which Mono lacks.
// Raise() writes one line with the event code, message and user name to standard error.
namespace System.Web.Management
{
    /// <summary>
    /// An audit event of ASP.NET health monitoring.
    /// </summary>
    public class WebAuditEvent : WebBaseEvent
    {
        private readonly string userName;

        protected internal WebAuditEvent(string message, object eventSource, int eventCode)
            : this(message, eventSource, eventCode, CurrentUserName())
        {
        }

        internal WebAuditEvent(string message, object eventSource, int eventCode, string userName)
            : base(message, eventSource, eventCode)
        {
            this.userName = userName;
        }

        /// <summary>
        /// Writes the event to standard error.
        /// </summary>
        public new void Raise()
        {
            // Unlike System.Web, which hands events to the configured health-monitoring providers,
            // this stub only prints; being new, it runs only through WebAuditEvent-typed
            // references.
            Console.Error.WriteLine("{0} {1} user={2}", EventCode, Message, userName);
        }

        public override void FormatCustomEventDetails(WebEventFormatter formatter)
        {
        }

        private static string CurrentUserName()
        {
            var context = HttpContext.Current;
            return context == null || context.User == null ? "" : context.User.Identity.Name;
        }
    }

    /// <summary>
    /// A security failure audit event.
    /// </summary>
    public class WebFailureAuditEvent : WebAuditEvent
    {
        protected internal WebFailureAuditEvent(string message, object eventSource, int eventCode)
            : base(message, eventSource, eventCode)
        {
        }

        internal WebFailureAuditEvent(string message, object eventSource, int eventCode, string nameToAuthenticate)
            : base(message, eventSource, eventCode, nameToAuthenticate)
        {
        }
    }

    /// <summary>
    /// A successful authentication of a user.
    /// </summary>
    public class WebAuthenticationSuccessAuditEvent : WebAuditEvent
    {
        protected internal WebAuthenticationSuccessAuditEvent(string message, object eventSource, int eventCode, string nameToAuthenticate)
            : base(message, eventSource, eventCode, nameToAuthenticate)
        {
        }
    }

    /// <summary>
    /// A failed authentication of a user.
    /// </summary>
    public class WebAuthenticationFailureAuditEvent : WebFailureAuditEvent
    {
        protected internal WebAuthenticationFailureAuditEvent(string message, object eventSource, int eventCode, string nameToAuthenticate)
            : base(message, eventSource, eventCode, nameToAuthenticate)
        {
        }
    }
}
