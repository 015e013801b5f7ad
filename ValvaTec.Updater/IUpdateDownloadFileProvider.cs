/*
 * Obtains the file at a URL and reports its file path through callbacks.
 */
using System;

namespace ValvaTec.Updater
{
    public interface IUpdateDownloadFileProvider
    {
        void GetDownloadedFile(string url, Action<string> complete, Action<string> error);
    }
}
