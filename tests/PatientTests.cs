/*
 * Checks that PatientDBL splits a caret-separated DICOM name into five parts and composes them in
 * natural order (prefix, given, middle, family, suffix) and in DICOM order.
 */
using Xunit;

namespace BL.Tests
{
    public class PatientTests
    {
        [Fact]
        public void SplitsDicomNameAndComposesItBothWays()
        {
            IPatientDBL patient_bl = new PatientDBL();
            patient_bl.GetPatientNameParts("Doe^John^M^Dr^Jr", out PersonName name);

            Assert.Equal(("Doe", "John", "M", "Dr", "Jr"), (name.FamilyName, name.GivenName, name.MiddleName, name.NamePrefix, name.NameSuffix));
            Assert.Equal("Dr John M Doe Jr", patient_bl.ComposeFullNaturalPatientName(name));
            Assert.Equal("Doe John M Dr Jr", patient_bl.ComposeFullDICOMPatientName(name));
        }
    }
}
