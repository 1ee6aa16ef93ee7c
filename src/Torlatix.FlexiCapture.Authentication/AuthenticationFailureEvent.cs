/*
 * Health-monitoring audit event that reports a failed authentication for the given user name with
 * a fixed message.
 */
namespace Torlatix.FlexiCapture.Authentication {
  using System.Web.Management;
  
  internal class AuthenticationFailureEvent: WebAuthenticationFailureAuditEvent {
    public AuthenticationFailureEvent(object sender, string username)
      : base("Authentication failure", sender, EventCodes.AuthenticationFailure, username) {
    }
  }
}
