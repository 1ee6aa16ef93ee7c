/*
 * Audit event whose message records that a credential identifier was added for the given user
 * name.
 */
namespace Torlatix.FlexiCapture.Authentication {
  using System.Web.Management;
  
  internal class CredentialCacheAddEvent: WebAuditEvent {
    public CredentialCacheAddEvent(object sender, string username)
      : base("Credential identifier added for: " + username, sender, EventCodes.CacheAdd) {
    }
  }
}
