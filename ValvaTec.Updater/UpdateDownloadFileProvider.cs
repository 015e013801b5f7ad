/*
 * Downloads a URL asynchronously into the temp folder, named by the URL path's last segment, then
 * calls complete with that path or error with the failure message.
 */
using System;
using System.IO;
using System.Net;

namespace ValvaTec.Updater
{
    /// <summary>
    /// Downloads the URL into the temp folder under the URL's last path segment.
    /// </summary>
    public class UpdateDownloadFileProvider : IUpdateDownloadFileProvider
    {
        public void GetDownloadedFile(string url, Action<string> complete, Action<string> error)
        {
            var uri = new Uri(url);
            var filePath = Path.Combine(Path.GetTempPath(), Path.GetFileName(uri.LocalPath));
            Log.Info(url + " -> " + filePath, "GetDownloadedFile");
            var client = new WebClient();
            client.DownloadFileCompleted += (sender, e) =>
            {
                client.Dispose();
                if (e.Error != null)
                    error(e.Error.Message);
                else
                    complete(filePath);
            };
            client.DownloadFileAsync(uri, filePath);
        }
    }
}
