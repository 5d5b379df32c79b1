/*
 * Splits a patient name into family, given, middle, prefix and suffix parts, and builds natural or
 * DICOM-form full names from those parts.
 */
using DM;

namespace BL {
    public struct PersonName {
        public string FamilyName;
        public string GivenName;
        public string MiddleName;
        public string NamePrefix;
        public string NameSuffix;
    };

    public interface IPatientDBL {
        void GetPatientNameParts(string _patient_name, out PersonName _person_name);
        string ComposeFullNaturalPatientName(PersonName _person_name);
        string ComposeFullDICOMPatientName(PersonName _person_name);
    }
}
