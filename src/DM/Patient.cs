/*
 * Holds a patient's name, ID and optional birth date and time, all fixed once in the constructor
 * and exposed through get-only properties.
 */
using System;

namespace DM
{
    /// <summary>
    /// A patient of the data model.
    /// </summary>
    public class Patient : IPatient
    {
        public Patient(string _name, string _id, DateTime? _birth_date_time)
        {
            Name = _name;
            ID = _id;
            BirthDateTime = _birth_date_time;
        }

        public string Name { get; }

        public string ID { get; }

        public DateTime? BirthDateTime { get; }
    }
}
