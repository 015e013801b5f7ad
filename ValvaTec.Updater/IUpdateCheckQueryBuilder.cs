/*
 * Builds the query string that is sent with the update check.
 */
namespace ValvaTec.Updater
{
    public interface IUpdateCheckQueryBuilder
    {
        string GetUpdateCheckQuery();
    }
}
