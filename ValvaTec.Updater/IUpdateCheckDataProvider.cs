/*
 * Fetches update check data for a URL and query, reporting through callbacks.
 */
using System;

namespace ValvaTec.Updater
{
    public interface IUpdateCheckDataProvider
    {
        void GetUpdateCheckData(string url, string query, Action<string> complete, Action<string> error);
    }
}
