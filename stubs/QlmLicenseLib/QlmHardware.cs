// Stand-in for the licence library's hardware identification (QlmLicenseLib.QlmHardware), which no package registry serves.
// It reads no hardware: the processor ID is empty and the machine name stands for the BIOS UUID.
using System;

namespace QlmLicenseLib
{
    /// <summary>
    /// Hardware identifiers of this computer.
    /// </summary>
    public class QlmHardware
    {
        /// <summary>
        /// ID of the first processor; empty here.
        /// </summary>
        public string GetFirstCPUID_Obsolete()
        {
            return string.Empty;
        }

        /// <summary>
        /// UUID of the BIOS; the machine name here.
        /// </summary>
        public string GetBiosUuid()
        {
            return Environment.MachineName;
        }
    }
}
