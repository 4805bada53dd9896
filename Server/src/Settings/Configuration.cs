/*
 * Holds the server's settings: LoadFromFile deserialises the JSON file with Newtonsoft.Json, maps
 * its snake_case keys onto these fields by their JsonProperty names and also keeps the result in
 * the static Instance.
 */
using Newtonsoft.Json;

namespace Telrarix.Laser.Server.Settings
{
    /// <summary>
    /// The server's settings, read from config.json beside the program.
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// Set by each LoadFromFile call, replacing any earlier value; null until the first call.
        /// </summary>
        public static Configuration Instance;

        [JsonProperty("database_name")] public string DatabaseName;
        [JsonProperty("database_user")] public string DatabaseUser;
        [JsonProperty("database_password")] public string DatabasePassword;
        /// <summary>
        /// Starts as an empty array, so a file without this key leaves it empty rather than null.
        /// </summary>
        [JsonProperty("admin_telegram_ids")] public long[] AdminTelegramIds = Array.Empty<long>();
        [JsonProperty("smtp_email")] public string SmtpEmail;
        [JsonProperty("smtp_password")] public string SmtpPassword;
        [JsonProperty("smtp_host")] public string SmtpHost;
        /// <summary>
        /// A missing smtp_port leaves 0; the other missing keys leave null.
        /// </summary>
        [JsonProperty("smtp_port")] public int SmtpPort;
        [JsonProperty("telegram_bot_token")] public string TelegramBotToken;
        [JsonProperty("telegram_api_url")] public string TelegramApiUrl;
        [JsonProperty("telegram_web_base_url")] public string TelegramWebBaseUrl;
        [JsonProperty("app_scheme")] public string AppScheme;
        [JsonProperty("app_package")] public string AppPackage;
        [JsonProperty("privacy_policy_url")] public string PrivacyPolicyUrl;
        [JsonProperty("terms_of_service_url")] public string TermsOfServiceUrl;
        [JsonProperty("platega_merchant_id")] public string PlategaMerchantId;
        [JsonProperty("platega_secret")] public string PlategaSecret;
        [JsonProperty("platega_base_url")] public string PlategaBaseUrl;

        public static Configuration LoadFromFile(string path)
        {
            // File.ReadAllText throws if the file is absent and invalid JSON throws from
            // DeserializeObject, both before the assignment, so Instance keeps its earlier value.
            Instance = JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(path));
            return Instance;
        }
    }
}
