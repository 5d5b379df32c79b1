// Stand-in for the licence library's licence object (QlmLicenseLib.QlmLicense), which no package registry serves.
// It always refuses: no key validates, activation answers that the key was not found, replies do not parse,
// the server cannot be reached and no feature is enabled. It never throws.
using System;

namespace QlmLicenseLib
{
    /// <summary>
    /// The licence object of the licence library; this stand-in refuses every licence.
    /// </summary>
    public class QlmLicense
    {
        /// <summary>
        /// URL of the licence web service.
        /// </summary>
        public string DefaultWebServiceUrl { get; set; } = string.Empty;

        /// <summary>
        /// Expiry date of the licence; none here.
        /// </summary>
        public DateTime ExpiryDate
        {
            get { return DateTime.MinValue; }
        }

        /// <summary>
        /// Sets the product the keys belong to; the stand-in refuses keys of every product.
        /// </summary>
        public void DefineProduct(int _product_id, string _product_name, int _major_version, int _minor_version)
        {
        }

        /// <summary>
        /// Checks a licence key for this computer; always false here.
        /// </summary>
        public bool ValidateLicense(string _license_key, string _computer_id, out string _message)
        {
            _message = "The license key was not found.";
            return false;
        }

        /// <summary>
        /// Asks the licence server to activate the key; the reply says the key was not found.
        /// </summary>
        public bool ActivateLicense(string _url, string _activation_key, string _computer_id, string _machine_name, string _version, string _user_data, ref string _message)
        {
            _message = "The license key was not found.";
            return false;
        }

        /// <summary>
        /// Reads the licence from a server reply; nothing parses here.
        /// </summary>
        public bool ParseResults(string _reply, ref ILicenseInfo _license_info, ref string _message)
        {
            _message = "The reply holds no license.";
            return false;
        }

        /// <summary>
        /// Stores the keys of this computer.
        /// </summary>
        public void StoreKeys(string _activation_key, string _computer_key)
        {
            mActivationKey = _activation_key;
            mComputerKey = _computer_key;
        }

        /// <summary>
        /// Reads the stored keys; null when none are stored.
        /// </summary>
        public void ReadKeys(ref string _activation_key, ref string _computer_key)
        {
            _activation_key = mActivationKey;
            _computer_key = mComputerKey;
        }

        /// <summary>
        /// Whether a feature of a feature set is enabled; none is here.
        /// </summary>
        public bool IsFeatureEnabledEx(int _feature_set, int _feature)
        {
            return false;
        }

        /// <summary>
        /// State of the licence; invalid here.
        /// </summary>
        public ELicenseStatus GetStatus()
        {
            return ELicenseStatus.LICENSE_STATUS_INVALID;
        }

        /// <summary>
        /// Checks that the licence server answers; it never does here.
        /// </summary>
        public bool Ping(string _url, out string _server_version, out DateTime _server_time)
        {
            _server_version = string.Empty;
            _server_time = DateTime.MinValue;
            return false;
        }

        private string mActivationKey;
        private string mComputerKey;
    }
}
