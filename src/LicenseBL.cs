/*
 * Wraps ILicenseManager: each check or activation calls the manager and stores its
 * LicenseManagerResponse in the given ISetupDM's LastRespond. On success, InitializeSetupDM fills
 * the setup model's license fields, and GetLicenseLogString turns those fields into one readable
 * line.
 */
using DM;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BL
{
    public class LicenseBL : ILicenseBL, INotifyPropertyChanged
    {
        #region Constructor
        /// <summary>
        /// A null manager throws ArgumentNullException here, so later members can call
        /// LicenseManager without checking.
        /// </summary>
        public LicenseBL(ILicenseManager _license_manager)
        {
            if (_license_manager == null)
            {
                throw new System.ArgumentNullException();
            }

            LicenseManager = _license_manager;
        }
        #endregion

        /// <summary>
        /// Checks the stored license; the response overwrites LastRespond whether the check passes
        /// or fails.
        /// </summary>
        public bool IsLicenseValid(ISetupDM _setup_dm)
        {
            LicenseManagerResponse lastRespond;
            bool returnValue = LicenseManager.IsLicenseValid(out lastRespond);
            _setup_dm.LastRespond = lastRespond;
            return (returnValue);
        }

        public bool IsLicenseValid(string _activation_key, string _computer_key, ISetupDM _setup_dm)
        {
            LicenseManagerResponse lastRespond;
            bool returnValue = LicenseManager.IsLicenseValid(_activation_key, _computer_key, out lastRespond);
            _setup_dm.LastRespond = lastRespond;
            return (returnValue);
        }

        /// <summary>
        /// Activates the key through the manager and refreshes the license fields only on success.
        /// Since InitializeSetupDM revalidates at its end, LastRespond then holds the validation
        /// response, not the activation one.
        /// </summary>
        public bool SetLicenseKey(string _activation_key, ISetupDM _setup_dm)
        {
            LicenseManagerResponse lastRespond;

            bool res = LicenseManager.ActivateLicense(_activation_key, out lastRespond);

            _setup_dm.LastRespond = lastRespond;

            if (res)
            {
                InitializeSetupDM(_setup_dm);
            }

            return res;
        }

        /// <summary>
        /// Validates the given key pair without calling ActivateLicense, logs the outcome as a user
        /// action, and refreshes the license fields only on success. The computer key is the first
        /// parameter here, but the manager receives the activation key first.
        /// </summary>
        public bool SetAndValidateLicense(string _computer_key, string _activation_key, ISetupDM _setup_dm)
        {
            LicenseManagerResponse lastRespond;

            bool res = LicenseManager.IsLicenseValid(_activation_key, _computer_key, out lastRespond);

            _setup_dm.LastRespond = lastRespond;

            Log.ILogger logger = Log.LogManager.GetLogger();
            if (res)
            {
                logger?.Info("User action: License applied");

                InitializeSetupDM(_setup_dm);
            }
            else
            {
                logger?.Info("User action: Invalid license applied");
            }

            return res;
        }

        /// <summary>
        /// Copies each license property from the manager, then calls IsLicenseValid so LastRespond
        /// reflects the current state.
        /// </summary>
        public void InitializeSetupDM(ISetupDM _setup_dm)
        {
            _setup_dm.ActivationKey = LicenseManager.GetStoredActivationKey();
            _setup_dm.ComputerID = LicenseManager.ComputerID;
            _setup_dm.LicenseExpiresIn = LicenseManager.GetLicenseExpiresIn();
            _setup_dm.IsLicensePermanent = LicenseManager.IsPermanentLicense();
            _setup_dm.IsLicenseTrial = LicenseManager.IsTrial();
            _setup_dm.ExpirationDate = LicenseManager.GetLicenseExpirationDate();
            _setup_dm.IsLicenseServerAllowed = LicenseManager.IsServerAllowed();
            this.IsLicenseValid(_setup_dm);
        }
        
        public string GetRegistrationFormURL()
        {
            return ( LicenseManager.GetRegistrationFormURL() );
        }

        /// <summary>
        /// Builds one line from LastRespond, ExpirationDate, IsLicenseServerAllowed and
        /// IsLicenseTrial. A response not covered by the switch leaves the state text empty, and
        /// the date uses the current culture's default format.
        /// </summary>
        public string GetLicenseLogString(ISetupDM _setup_dm)
        {
            string license_state = string.Empty;
            switch (_setup_dm.LastRespond)
            {
                case LicenseManagerResponse.InvalidKey:
                    license_state = "invalid key";
                    break;
                case LicenseManagerResponse.Valid:
                    license_state = "valid";
                    break;
                case LicenseManagerResponse.KeyExpired:
                    license_state = "key expired";
                    break;
                case LicenseManagerResponse.KeyRevoked:
                    license_state = "key revoked";
                    break;
                case LicenseManagerResponse.KeyAlreadyActivated:
                    license_state = "key already activated";
                    break;
                case LicenseManagerResponse.KeyNotCorrespondingVersion:
                    license_state = "key not corresponding version";
                    break;
                case LicenseManagerResponse.TimeIssue:
                    license_state = "server and client time not synchronized";
                    break;
                case LicenseManagerResponse.LicensePermanent:
                    license_state = "permanent license";
                    break;
                case LicenseManagerResponse.ServerConnectionFailed:
                    license_state = "server connection problem";
                    break;
                case LicenseManagerResponse.UnknownProblem:
                    license_state = "unexpected activation error";
                    break;
            }

            string server_info = _setup_dm.IsLicenseServerAllowed ? "allowed" : "not allowed";
            string trial_info = (_setup_dm.IsLicenseTrial) ? "Trial : Yes;" : "Trial : No;";
            DateTime expirationDate = _setup_dm.ExpirationDate;
            return string.Format("License state : {0};   Expiration date : {1};   Server : {2};  {3} ", license_state, expirationDate, server_info, trial_info);
        }

        #region Properties and Delegates realization
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Other
        private ILicenseManager LicenseManager
        {
            get;
        }
        #endregion

        #region Other implementations

        /// <summary>
        /// CallerMemberName fills in the calling member's name, so a property setter can call this
        /// without an argument.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion // Other implementations

    }
}
