// Stand-in for the licence library's licence information (QlmLicenseLib.LicenseInfo), which no package registry serves.
namespace QlmLicenseLib
{
    /// <summary>
    /// Licence details read from a server reply.
    /// </summary>
    public class LicenseInfo : ILicenseInfo
    {
        public string ComputerKey { get; set; }
    }
}
