// Stand-in for the licence library's licence states (QlmLicenseLib.ELicenseStatus), which no package registry serves.
using System;

namespace QlmLicenseLib
{
    /// <summary>
    /// State of a licence, as flags.
    /// </summary>
    [Flags]
    public enum ELicenseStatus
    {
        LICENSE_STATUS_INVALID = 1,
        LICENSE_STATUS_VALID_PERMANENT = 2,
        LICENSE_STATUS_VALID_FLOATING_TIMEOUT = 4,
        LICENSE_STATUS_EXPIRED = 8,
        LICENSE_STATUS_DATA_CORRUPT = 16,
        LICENSE_STATUS_COMPUTER_NOT_VERIFIED = 32,
    }
}
