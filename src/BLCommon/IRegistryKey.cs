namespace BLCommon
{
    /// <summary>
    /// A named section of the settings, read and written apart from the default settings.
    /// </summary>
    public interface IRegistryKey
    {
        /// <summary>
        /// Name of the section.
        /// </summary>
        string Name { get; }
    }
}
