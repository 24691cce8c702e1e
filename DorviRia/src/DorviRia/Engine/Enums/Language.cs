namespace DorviRia.Engine.Enums
{
    /// <summary>
    /// Enum for setting SDK local language
    /// </summary>
    public enum Language
    {
        /// <summary>
        /// Russian
        /// </summary>
        ru = 0,

        /// <summary>
        ///  English
        /// </summary>
        en = 1
    }
}
