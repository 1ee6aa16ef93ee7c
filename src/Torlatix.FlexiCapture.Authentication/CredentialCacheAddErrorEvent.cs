/*
 * Failure audit event raised when a credential identifier could not be added for a user; it keeps
 * the caught exception for the event details.
 */
namespace Torlatix.FlexiCapture.Authentication {
  using System;
  using System.Web.Management;
  
  internal class CredentialCacheAddErrorEvent: WebFailureAuditEvent {
    Exception _exception;

    public CredentialCacheAddErrorEvent(object sender, string username, Exception exception)
      : base("Failed to add credential identifier for: " + username, sender, EventCodes.CacheAdd) {
      _exception = exception;
    }

    /// <summary>
    /// Adds the exception's full text after the standard details, so the exception passed in must
    /// not be null.
    /// </summary>
    public override void FormatCustomEventDetails(WebEventFormatter formatter) {
      base.FormatCustomEventDetails(formatter);
      formatter.AppendLine(_exception.ToString());
    }
  }
}
