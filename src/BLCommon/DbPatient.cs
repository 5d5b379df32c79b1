using System;

namespace BLCommon
{
    /// <summary>
    /// Row of table Patients: a patient.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbPatient
    {
        public long ID { get; set; }
        public string PatientFullName { get; set; }
        public string PersonID { get; set; }
        public DateTime? Birthdate { get; set; }
    }
}
