namespace ValvaTec.Updater
{
    public static class I18nHelper
    {
        /// <summary>
        /// A resource string that holds only white space counts as empty.
        /// </summary>
        public static bool IsEmpty(string text)
        {
            return string.IsNullOrWhiteSpace(text);
        }
    }
}
