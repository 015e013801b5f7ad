using System;
using System.Net;
using RestSharp;

namespace ValvaTec.Updater
{
    /// <summary>
    /// Gets url?query asynchronously: complete with the body on HTTP 200, else error.
    /// </summary>
    public class UpdateCheckDataProvider : IUpdateCheckDataProvider
    {
        public void GetUpdateCheckData(string url, string query, Action<string> complete, Action<string> error)
        {
            Log.Info(url + "?" + query, "GetUpdateCheckData");
            var client = new RestClient(url + "?" + query);
            client.ExecuteAsync(new RestRequest(Method.GET)).ContinueWith(task =>
            {
                var response = task.Result;
                if (response.ResponseStatus != ResponseStatus.Completed)
                    error(response.ErrorMessage ?? response.ResponseStatus.ToString());
                else if (response.StatusCode != HttpStatusCode.OK)
                    error("HTTP " + (int)response.StatusCode + " " + response.StatusDescription);
                else
                    complete(response.Content);
            });
        }
    }
}
