using System;

namespace Torritix.SupportAssist.Client.Utilities
{
    /// <summary>
    /// Creates the session ids of requests that bring none
    /// </summary>
    public static class CreateGuid
    {
        /// <summary>
        /// Where a session id was created
        /// </summary>
        public enum SessionIdKey
        {
            OpenUrl
        }

        /// <summary>
        /// A new GUID-based session id, tagged with the key's name
        /// </summary>
        public static string GenerateSessionId(SessionIdKey key)
        {
            return string.Format("{0}_{1}", key, Guid.NewGuid().ToString("N"));
        }
    }
}
