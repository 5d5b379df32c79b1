/*
 * Wraps the licensing library behind ILicenseManager. The constructor fills the product and server
 * settings, builds a LicenseValidator from them, derives a hardware-based computer ID and runs the
 * startup validation with it. Activation, validation and feature queries then go through the
 * validator's license object. Status codes are mapped to LicenseManagerResponse either from the
 * license status flags or from the text of an activation reply. Trial registration is a separate
 * HTTP request built from the same settings.
 */
using System;
using System.Net;
using DM;
using Log;
using BLCommon;
using QLM;
using QlmLicenseLib;

namespace BL
{
	internal class QuickLicenseManager : ILicenseManager
	{
		/// <summary>
		/// Settings must be filled before the validator is created, because the LicenseValidator
		/// constructor receives them; the URL fields are also reused later by
		/// GetRegistrationFormURL and GenerateLicense.
		/// </summary>
		QlmSettings Settings;
		public QuickLicenseManager()
		{
			Settings.Company = "WelteLor Software s.r.o.";
			Settings.ProductID = 7;
			Settings.ProductName = "RTmedes";
			Settings.ProductMajorVersion = 1;
			Settings.ProductMinorVersion = 3;
			Settings.ServerUrl = "https://licsrvr.example/";
			Settings.LicenseWebServiceUrl = "https://licensing.example/";
			LicenseValidator = new LicenseValidator(Settings);
			// The computer ID has to exist before the startup check, which validates against it;
			// the flag and message that check hands back through its ref arguments are not used.
			ComputerID = GenerateComputerID();
			bool l = true;
			string t = string.Empty;
			LicenseValidator.ValidateLicenseAtStartup(ComputerID, ref l, ref t);
		}

		public string ComputerID { get; }

		/// <summary>
		/// Returns false with EUnspecified when the validator has no license object. Otherwise the
		/// key is activated online, the reply is parsed and the resulting computer key is
		/// validated. The response code is always taken from the reply text, even when validation
		/// fails, and keys are stored and reloaded only on success.
		/// </summary>
		public bool ActivateLicense(string _activation_key, out LicenseManagerResponse _respond)
		{
			bool res = false;
			QlmLicense qlml = LicenseValidator.QlmLicenseObject;
			if (qlml == null)
			{
				_respond = LicenseManagerResponse.EUnspecified;
				return false;
			}

			string mydate = string.Empty;
			string cID = ComputerID;
			string machine_name = GetMachineName();
			string activation_message = string.Empty;
			qlml.ActivateLicense(qlml.DefaultWebServiceUrl, _activation_key, cID, machine_name, "5.0.00", mydate, ref activation_message);

			QlmLicenseLib.ILicenseInfo licInfo = new QlmLicenseLib.LicenseInfo();
			string msg = string.Empty;
			if (qlml.ParseResults(activation_message, ref licInfo, ref msg))
			{
				bool b = false;
				string r = string.Empty;
				res = LicenseValidator.ValidateLicense(_activation_key, licInfo.ComputerKey, cID, ref b, ref r);
			}

			_respond = GetStatus(activation_message);
			if (res)
			{
				qlml.StoreKeys(_activation_key, licInfo.ComputerKey);
				LicenseValidator.UpdateKeys();
			}

			return res;
		}

		public string GetRegistrationFormURL()
		{
			return Settings.LicenseWebServiceUrl + "RequestTrial";
		}

		/// <summary>
		/// Returns false without any network call if the address fails the email check. The trial
		/// request is sent as query-string fields of a GET request and the reply body is ignored,
		/// so true only means the request did not throw; any exception is logged and turned into
		/// false.
		/// </summary>
		public bool GenerateLicense(string _email)
		{
			StringValidator sw = new StringValidator();
			bool valid_email = sw.IsValidEmail(_email);
			if (!valid_email) return false;

			string methodName = Settings.ServerUrl + "/qlmasplicensesite/qlmregistration.asmx/Register";
			int expirationDurationInDays = 10;
			string emailFrom = "trial@licensing.example";
			// The %ProductName% and %Email% markers are sent as literal text; nothing here
			// substitutes them.
			string emailSubject = "Your %ProductName% trial license";
			string emailConfirmation = "Your license information was emailed to: %Email%";
			string fullName = "Full Name";
			string email = _email;

			WebClient client = new WebClient();

			// The form values to be sent to the web-server.
			client.QueryString.Add("is_productname", Settings.ProductName);
			client.QueryString.Add("is_productid", Settings.ProductID.ToString());
			client.QueryString.Add("is_majorversion", Settings.ProductMajorVersion.ToString());
			client.QueryString.Add("is_minorversion", Settings.ProductMinorVersion.ToString());
			client.QueryString.Add("is_expduration", expirationDurationInDays.ToString());
			client.QueryString.Add("is_emailfrom", emailFrom);
			client.QueryString.Add("is_email", email);
			client.QueryString.Add("is_emailsubject", emailSubject);
			client.QueryString.Add("is_confirmationmessage", emailConfirmation);
			client.QueryString.Add("is_fullname", fullName);
			client.QueryString.Add("is_company", Settings.Company);

			client.UseDefaultCredentials = true;

			try
			{
				_ = client.DownloadString(methodName);
			}
			catch (Exception x)
			{
				LogManager.GetLogger().Warn(x);
				return false;
			}

			return true;
		}

		public int GetLicenseExpiresIn()
		{
			// -1 covers both a missing license object and an expired evaluation; otherwise the
			// remaining evaluation days are returned.
			if (LicenseValidator?.QlmLicenseObject == null || LicenseValidator.EvaluationExpired) return -1;
			return LicenseValidator.EvaluationRemainingDays;
		}

		public DateTime GetLicenseExpirationDate()
		{
			return LicenseValidator.QlmLicenseObject.ExpiryDate;
		}

		public bool IsTrial()
		{
			QlmLicense qlml = LicenseValidator?.QlmLicenseObject;
			bool result = false;
			try
			{
				result = qlml.IsFeatureEnabledEx(0, 1);
			}
			catch
			{
				throw;
			}
			// The feature check is inverted here, so IsTrial is true whenever that check returns
			// false.
			return !result;
		}

		public bool IsServerAllowed()
		{
			QlmLicense qlml = LicenseValidator?.QlmLicenseObject;
			bool result = true;
			try
			{
				result = qlml.IsFeatureEnabledEx(1, 1);
			}
			catch
			{
				throw;
			}
			return result;
		}

		public bool IsPermanentLicense()
		{
			return LicenseValidator?.QlmLicenseObject?.GetStatus() == ELicenseStatus.LICENSE_STATUS_VALID_PERMANENT;
		}

		public bool IsLicenseValid(out LicenseManagerResponse _respond)
		{
			// Validates the keys the validator currently holds against this machine's ComputerID.
			return IsLicenseValid(LicenseValidator.ActivationKey, LicenseValidator.ComputerKey, out _respond);
		}

		public bool IsLicenseValid(string _activation_key, string _computer_key, out LicenseManagerResponse _respond)
		{
			bool res = false;
			string message = string.Empty;
			// The return value is the validator's result; the ref flag and message are discarded,
			// and the response code is read afresh from the license object's status.
			bool r = LicenseValidator.ValidateLicense(_activation_key, _computer_key, ComputerID, ref res, ref message);
			_respond = GetStatus();
			return r;
		}

		public string GetStoredActivationKey()
		{
			return LicenseValidator.ActivationKey;
		}

		#region properties

		private LicenseValidator LicenseValidator { get; set; }

		#endregion properties

		#region private_methods

		private string GetMachineName()
		{
			return Environment.MachineName;
		}

		private string GenerateComputerID()
		{
			string t = string.Empty;
			QlmHardware qlmHardWare = new QlmHardware();
			try
			{
				// The CPU ID and BIOS UUID are concatenated. If either query throws, the machine
				// name is hashed instead, so an ID is still produced, just from a different
				// source.
				t = qlmHardWare.GetFirstCPUID_Obsolete() + qlmHardWare.GetBiosUuid();
			}
			catch (Exception x)
			{
				LogManager.GetLogger().Warn(x);

				t = GetMachineName();
			}

			return HashString(t).ToString("X");
		}

		/// <summary>
		/// Polynomial string hash seeded with 23 and multiplied by 31 per character; ulong
		/// arithmetic wraps on overflow in the default unchecked context. For "ab": 23*31+97 = 810,
		/// then 810*31+98 = 25208, which GenerateComputerID formats as "6278". A null text yields 0
		/// and an empty one 23.
		/// </summary>
		private static ulong HashString(string _text)
		{
			if (_text == null) return 0;

			ulong hashCode = 23;

			foreach (char c in _text)
			{
				hashCode = hashCode * 31 + c;
			}

			return hashCode;
		}

		private bool IsOnline()
		{
			var qlml = LicenseValidator.QlmLicenseObject;
			if (qlml == null) return false;

			DateTime dt;
			string webserverversion;
			// Pings with an empty URL and returns the library's reachability result; without a
			// license object it returns false.
			return qlml.Ping(string.Empty, out webserverversion, out dt);
		}

		/// <summary>
		/// Order matters. Floating-timeout and permanent are matched as exact status values before
		/// the online check, so they are reported even offline. Every other status returns
		/// ELicenseExpiresOffline when the server cannot be pinged. Only after that are the
		/// expired, corrupt and computer-not-verified bits tested, in that order, with
		/// ELicenseValid as the fallback.
		/// </summary>
		private LicenseManagerResponse GetStatus()
		{
			var qlml = LicenseValidator.QlmLicenseObject;
			ELicenseStatus status = qlml.GetStatus();
			if (status == ELicenseStatus.LICENSE_STATUS_VALID_FLOATING_TIMEOUT)
				return LicenseManagerResponse.ELicenseFloatingTimeout;
			if (status == ELicenseStatus.LICENSE_STATUS_VALID_PERMANENT)
				return LicenseManagerResponse.ELicenseValidPermanent;
			if (!IsOnline())
				return LicenseManagerResponse.ELicenseExpiresOffline;
			if ((status & ELicenseStatus.LICENSE_STATUS_EXPIRED) == ELicenseStatus.LICENSE_STATUS_EXPIRED)
				return LicenseManagerResponse.ELicenseExpired;
			if ((status & ELicenseStatus.LICENSE_STATUS_DATA_CORRUPT) == ELicenseStatus.LICENSE_STATUS_DATA_CORRUPT)
				return LicenseManagerResponse.ELiceseDataCorrupt;
			if ((status & ELicenseStatus.LICENSE_STATUS_COMPUTER_NOT_VERIFIED) == ELicenseStatus.LICENSE_STATUS_COMPUTER_NOT_VERIFIED)
				return LicenseManagerResponse.ELicenseComputerNotVerified;

			return LicenseManagerResponse.ELicenseValid;
		}

		/// <summary>
		/// Maps the activation reply by case-sensitive substring search; the first phrase found
		/// decides, and a reply matching none gives EUnspecified.
		/// </summary>
		private LicenseManagerResponse GetStatus(string activation_msg)
		{
			if (activation_msg.Contains("revoked")) return LicenseManagerResponse.ELicenseComputerNotVerified;
			if (activation_msg.Contains("expired")) return LicenseManagerResponse.ELiceseDataCorrupt;
			if (activation_msg.Contains("already been activated")) return LicenseManagerResponse.ELicenseExpired;
			if (activation_msg.Contains("offline")) return LicenseManagerResponse.ELicenseExpiresOffline;
			if (activation_msg.Contains("was not found")) return LicenseManagerResponse.ELicenseValid;
			if (activation_msg.Contains("was activated")) return LicenseManagerResponse.ELicenseFloatingTimeout;
			if (activation_msg.Contains("not correspond to version") || activation_msg.Contains("not find product")) return LicenseManagerResponse.ELicenseBadBersion;
			if (activation_msg.Contains("time between server and client is not synchronized")) return LicenseManagerResponse.ELicenseTimeSkew;

			return LicenseManagerResponse.EUnspecified;
		}

		#endregion private_methods
	}
}
