using System;

namespace ValvaTec.Updater
{
    /// <summary>
    /// Dalrotia's update check query: version=(this program's version)&amp;lang=ProductLanguage.
    /// </summary>
    public class DalrotiaUpdateCheckQueryBuilder : IUpdateCheckQueryBuilder
    {
        public string ProductLanguage { get; set; } = "";

        public virtual string GetUpdateCheckQuery()
        {
            return "version=" + Uri.EscapeDataString(ConfigBase.GetAssemblyVersion()) +
                "&lang=" + Uri.EscapeDataString(ProductLanguage ?? "");
        }
    }

    /// <summary>
    /// Brabeza's query adds the brand and the client id to Dalrotia's.
    /// </summary>
    public class BrabezaUpdateCheckQueryBuilder : DalrotiaUpdateCheckQueryBuilder
    {
        public string BrandName { get; set; } = "";
        public string ClientId { get; set; } = "";

        public override string GetUpdateCheckQuery()
        {
            return base.GetUpdateCheckQuery() +
                "&brand=" + Uri.EscapeDataString(BrandName ?? "") +
                "&clientid=" + Uri.EscapeDataString(ClientId ?? "");
        }
    }
}
