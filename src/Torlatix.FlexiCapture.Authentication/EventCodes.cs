/*
 * Integer event codes for authentication results and cache activity, each offset from one shared
 * base.
 */
namespace Torlatix.FlexiCapture.Authentication
{
	class EventCodes
	{
		/// <summary>
		/// Each code adds 1 to 6 to this base, so AuthenticationFailure is 100001 and CacheAddError
		/// is 100006.
		/// </summary>
		const int _offset = 100000;
		public const int AuthenticationFailure = (_offset + 1);
		public const int AuthenticationSuccess = (_offset + 2);
		public const int CacheHit = (_offset + 3);
		public const int CacheMiss = (_offset + 4);
		public const int CacheAdd = (_offset + 5);
		public const int CacheAddError = (_offset + 6);
	}
}
