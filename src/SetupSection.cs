using BLCommon;

namespace BL
{
    /// <summary>
    /// A named section of the settings file, kept apart from the default settings.
    /// </summary>
    public class SetupSection : IRegistryKey
    {
        public SetupSection(string _name)
        {
            Name = _name;
        }

        /// <summary>
        /// Name of the section.
        /// </summary>
        public string Name { get; }
    }
}
