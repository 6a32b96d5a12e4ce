using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeepRising.Shared
{
    /// <summary>
    /// Reads the data files: camelCase names (any case is taken), enums and
    /// enum keys by name, comments and trailing commas allowed. A file that
    /// is not JSON throws, with a message saying where.
    /// </summary>
    public static class JsonFiles
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Throws on null text. The JSON literal null gives null, so callers need their own
        /// default.
        /// </summary>
        public static T Parse<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }
}
