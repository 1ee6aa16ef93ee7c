/*
 * Audit event whose message records a cache miss for the given user name.
 */
namespace Torlatix.FlexiCapture.Authentication {
  using System.Web.Management;
  
  internal class CredentialCacheMissEvent: WebAuditEvent {
    public CredentialCacheMissEvent(object sender, string username)
      : base("Cache miss for: " + username, sender, EventCodes.CacheHit) {
    }
  }
}
