/*
 * Declares license handling over setup data: validation, key entry, activation from computer and
 * activation keys, the registration form address and log text. It also raises property-change
 * notifications.
 */
using DM;
using System.ComponentModel;

namespace BL {
    public interface ILicenseBL : INotifyPropertyChanged {
        bool IsLicenseValid(ISetupDM _setup_dm);
        bool SetLicenseKey(string _license_key, ISetupDM _setup_dm);
        void InitializeSetupDM(ISetupDM _setup_dm);
        string GetRegistrationFormURL();
        bool SetAndValidateLicense(string _computer_key, string _activation_key, ISetupDM _setup_dm);
        string GetLicenseLogString(ISetupDM _setup_dm);
    }
}
