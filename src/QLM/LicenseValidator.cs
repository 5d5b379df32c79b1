using System;
using QlmLicenseLib;

namespace QLM
{
    /// <summary>
    /// The program's licence validator: keeps the stored keys and asks the licence library whether they are valid.
    /// </summary>
    public class LicenseValidator
    {
        /// <summary>
        /// Sets up the licence library for the product in the settings.
        /// </summary>
        public LicenseValidator(BL.QlmSettings _settings)
        {
            QlmLicenseObject = new QlmLicense();
            QlmLicenseObject.DefineProduct(_settings.ProductID, _settings.ProductName, _settings.ProductMajorVersion, _settings.ProductMinorVersion);
            QlmLicenseObject.DefaultWebServiceUrl = _settings.ServerUrl;
        }

        /// <summary>
        /// The licence library's licence object; never null.
        /// </summary>
        public QlmLicense QlmLicenseObject { get; }

        /// <summary>
        /// The stored activation key; null when none is stored.
        /// </summary>
        public string ActivationKey { get; private set; }

        /// <summary>
        /// The stored key bound to this computer; null when none is stored.
        /// </summary>
        public string ComputerKey { get; private set; }

        /// <summary>
        /// True when the licence's expiry date has passed.
        /// </summary>
        public bool EvaluationExpired
        {
            get { return QlmLicenseObject.ExpiryDate < DateTime.UtcNow; }
        }

        /// <summary>
        /// Whole days left until the licence expires; 0 when expired.
        /// </summary>
        public int EvaluationRemainingDays
        {
            get { return EvaluationExpired ? 0 : (int)(QlmLicenseObject.ExpiryDate - DateTime.UtcNow).TotalDays; }
        }

        /// <summary>
        /// Reads the stored keys and validates them.
        /// </summary>
        public bool ValidateLicenseAtStartup(string _computer_id, ref bool _needs_activation, ref string _error_message)
        {
            UpdateKeys();
            return ValidateLicense(ActivationKey, ComputerKey, _computer_id, ref _needs_activation, ref _error_message);
        }

        /// <summary>
        /// Validates the computer key, or the activation key when there is no computer key, for this computer.
        /// An activation is needed when no computer key validates.
        /// </summary>
        public bool ValidateLicense(string _activation_key, string _computer_key, string _computer_id, ref bool _needs_activation, ref string _error_message)
        {
            string key = string.IsNullOrEmpty(_computer_key) ? _activation_key : _computer_key;
            if (string.IsNullOrEmpty(key))
            {
                _needs_activation = true;
                _error_message = "No license key is stored.";
                return false;
            }

            bool valid = QlmLicenseObject.ValidateLicense(key, _computer_id, out string message);
            _needs_activation = !valid;
            _error_message = message;
            return valid;
        }

        /// <summary>
        /// Reloads the keys stored by the licence library.
        /// </summary>
        public void UpdateKeys()
        {
            string activation_key = null;
            string computer_key = null;
            QlmLicenseObject.ReadKeys(ref activation_key, ref computer_key);
            ActivationKey = activation_key;
            ComputerKey = computer_key;
        }
    }
}
