/*
 * Audit event whose message records a cache hit for the given user name.
 */
namespace Torlatix.FlexiCapture.Authentication {
  using System.Web.Management;
  
  internal class CredentialCacheHitEvent: WebAuditEvent {
    public CredentialCacheHitEvent(object sender, string username)
      : base("Cache hit for: " + username, sender, EventCodes.CacheHit) {
    }
  }
}
