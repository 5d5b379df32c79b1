// Stand-in for the licence library's licence information (QlmLicenseLib.ILicenseInfo), which no package registry serves.
namespace QlmLicenseLib
{
    /// <summary>
    /// Licence details read from a server reply.
    /// </summary>
    public interface ILicenseInfo
    {
        /// <summary>
        /// The key bound to this computer.
        /// </summary>
        string ComputerKey { get; set; }
    }
}
