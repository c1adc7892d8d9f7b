using System.Text.Json;

namespace Torritix.SupportAssist.Client.Utilities
{
    /// <summary>
    /// Serializer options shared by the web service responses
    /// </summary>
    public static class JsonSerializerOptionsUtility
    {
        private static readonly JsonSerializerOptions writeOptions = new JsonSerializerOptions();

        /// <summary>
        /// The options the responses are written with: plain defaults, one shared instance
        /// </summary>
        public static JsonSerializerOptions JsonSerializeWriteOptions()
        {
            return writeOptions;
        }
    }
}
