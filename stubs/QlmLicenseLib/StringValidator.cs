// Stand-in for the licence library's text checks (QlmLicenseLib.StringValidator), which no package registry serves.
using System.Net.Mail;

namespace QlmLicenseLib
{
    /// <summary>
    /// Checks text entered by the user.
    /// </summary>
    public class StringValidator
    {
        /// <summary>
        /// True for a plain e-mail address.
        /// </summary>
        public bool IsValidEmail(string _email)
        {
            return _email != null && MailAddress.TryCreate(_email, out MailAddress address) && address.Address == _email;
        }
    }
}
