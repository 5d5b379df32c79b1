/*
 * Groups the product name, ID, major and minor version, company and licensing server addresses as
 * plain fields.
 */
using DM;

namespace BL {
    public struct QlmSettings {
        public string ProductName;
        public int ProductID;
        public int ProductMajorVersion;
        public int ProductMinorVersion;
        public string ServerUrl;
        public string LicenseWebServiceUrl;
        public string Company;
    }
}
