using System;
using System.Net;
using Newtonsoft.Json;

namespace ValvaTec.Updater
{
    /// <summary>
    /// Error reports: each is one event posted synchronously to the store endpoint that the DSN
    /// (scheme://key@host[:port]/project) names.
    /// </summary>
    public class SentryClient
    {
        public string Dsn { get; set; } = "";
        public string ClientId { get; set; } = "";

        /// <summary>
        /// Logs the error and, when SentryEnabled, sends it.
        /// </summary>
        public void Log(Exception exception, string context)
        {
            global::ValvaTec.Updater.Log.Error(exception, context);
            if (Global.Config.SentryEnabled)
                Send(exception, exception.Message, context);
        }

        /// <summary>
        /// Never throws: with no usable DSN, or when the post fails, the reason is logged.
        /// </summary>
        public void Send(Exception exception, string message, string context)
        {
            try
            {
                var dsn = new Uri(Dsn);
                var key = dsn.UserInfo.Split(':')[0];
                var path = dsn.AbsolutePath;
                var project = path.Substring(path.LastIndexOf('/') + 1);
                if (key == "" || project == "")
                    throw new UriFormatException("No key or project in the DSN");
                var store = new UriBuilder(dsn.Scheme, dsn.Host, dsn.Port, path.Substring(0, path.LastIndexOf('/')) + "/api/" + project + "/store/").Uri;
                var report = JsonConvert.SerializeObject(new
                {
                    event_id = Guid.NewGuid().ToString("N"),
                    timestamp = DateTime.UtcNow.ToString("s"),
                    level = "error",
                    platform = "csharp",
                    release = ConfigBase.GetAssemblyVersion(),
                    message,
                    user = new { id = ClientId },
                    extra = new { context, stacktrace = exception.StackTrace },
                    exception = new { values = new[] { new { type = exception.GetType().FullName, value = exception.Message } } }
                });
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    client.Headers["X-Sentry-Auth"] = string.Format(
                        "Sentry sentry_version=7, sentry_client={0}/{1}, sentry_timestamp={2}, sentry_key={3}",
                        ConfigBase.GetAssemblyName(), ConfigBase.GetAssemblyVersion(),
                        (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds, key);
                    client.UploadString(store, "POST", report);
                }
            }
            catch (Exception ex)
            {
                global::ValvaTec.Updater.Log.Warning("Error report not sent: " + ex.Message, "Sentry.Send");
            }
        }
    }
}
