using Newtonsoft.Json.Linq;

namespace ValvaTec.Updater
{
    /// <summary>
    /// The check response is a JSON object whose "url" is the installer's download URL; missing or
    /// empty means no update. A body that is not JSON throws.
    /// </summary>
    public class UpdateCheckResponseParser : IUpdateCheckResponseParser
    {
        public string GetDownloadUrl(string data)
        {
            return (string)JObject.Parse(data)["url"] ?? "";
        }
    }
}
