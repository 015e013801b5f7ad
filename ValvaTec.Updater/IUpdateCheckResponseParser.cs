/*
 * Extracts the download URL from the update check response data.
 */
namespace ValvaTec.Updater
{
    public interface IUpdateCheckResponseParser
    {
        string GetDownloadUrl(string data);
    }
}
