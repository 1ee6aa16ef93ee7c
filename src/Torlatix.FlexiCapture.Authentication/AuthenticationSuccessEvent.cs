/*
 * Health-monitoring audit event that reports a successful authentication for the given user name
 * with a fixed message.
 */
namespace Torlatix.FlexiCapture.Authentication {
  using System.Web.Management;
  
  internal class AuthenticationSuccessEvent: WebAuthenticationSuccessAuditEvent {
    public AuthenticationSuccessEvent(object sender, string username)
      : base("Authentication success", sender, EventCodes.AuthenticationSuccess, username) {
    }
  }
}
