namespace DM
{
    /// <summary>
    /// Answer of the licence manager. The E-names are the same values under the names the licence manager uses.
    /// </summary>
    public enum LicenseManagerResponse
    {
        InvalidKey,
        Valid,
        KeyExpired,
        KeyRevoked,
        KeyAlreadyActivated,
        KeyNotCorrespondingVersion,
        TimeIssue,
        LicensePermanent,
        ServerConnectionFailed,
        UnknownProblem,
        /// <summary>
        /// The key was not found.
        /// </summary>
        ELicenseValid = InvalidKey,
        /// <summary>
        /// The key was activated.
        /// </summary>
        ELicenseFloatingTimeout = Valid,
        ELiceseDataCorrupt = KeyExpired,
        ELicenseComputerNotVerified = KeyRevoked,
        ELicenseExpired = KeyAlreadyActivated,
        ELicenseBadBersion = KeyNotCorrespondingVersion,
        ELicenseTimeSkew = TimeIssue,
        ELicenseValidPermanent = LicensePermanent,
        ELicenseExpiresOffline = ServerConnectionFailed,
        EUnspecified = UnknownProblem,
    }
}
