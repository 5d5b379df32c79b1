/*
 * Declares a license manager that reports validity, expiry, trial, server and permanent status,
 * and activates keys. Validation and activation return a bool and give details through an out
 * LicenseManagerResponse.
 */
using System;
using DM;

namespace BL {
    public interface ILicenseManager {
        string ComputerID {
            get;
        }

        String GetStoredActivationKey();

        Boolean IsLicenseValid(out LicenseManagerResponse _respond);
        /// <summary>
        /// This overload checks an explicit pair of activation and computer keys, where the other
        /// checks the stored license.
        /// </summary>
        Boolean IsLicenseValid(String _activation_key, String _computer_key, out LicenseManagerResponse _respond);

        Int32 GetLicenseExpiresIn();

        DateTime GetLicenseExpirationDate();

        Boolean IsTrial();

        Boolean IsServerAllowed();

        Boolean IsPermanentLicense();

        Boolean ActivateLicense(String _license_key, out LicenseManagerResponse _respond);

        String GetRegistrationFormURL();
    }
}
