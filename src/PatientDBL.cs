/*
 * Splits a caret-separated DICOM person name into five components and joins those components back
 * into space-separated display strings in two orders. GetPatientNameParts fills every component
 * with a non-null string on every path, so the compose methods can read Length without null
 * checks.
 */
using System;
using BaseMath;
using DM;
using FileTools;


namespace BL
{
    public class PatientDBL : IPatientDBL
    {
        /// <summary>
        /// Components are taken by position (family, given, middle, prefix, suffix) and each is
        /// trimmed; anything after the fifth is ignored. Example: "A ^B" gives family "A", given
        /// "B" and three empty parts, and a null name gives five empty parts.
        /// </summary>
        public void GetPatientNameParts(string _patient_name, out PersonName _person_name)
        {
            string[] sep = { "^" };
            string[] names = _patient_name?.Split(sep, StringSplitOptions.None);

            int name_length = 0;
            if (names != null)
            {
                name_length = names.Length;
            }

            if (name_length > 0)
            {
                _person_name.FamilyName = names[0].Trim();
            }
            else
            {
                _person_name.FamilyName = "";
            }

            if (name_length > 1)
            {
                _person_name.GivenName = names[1].Trim();
            }
            else
            {
                _person_name.GivenName = "";
            }

            if (name_length > 2)
            {
                _person_name.MiddleName = names[2].Trim();
            }
            else
            {
                _person_name.MiddleName = "";
            }

            if (name_length > 3)
            {
                _person_name.NamePrefix = names[3].Trim();
            }
            else
            {
                _person_name.NamePrefix = "";
            }

            if (name_length > 4)
            {
                _person_name.NameSuffix = names[4].Trim();
            }
            else
            {
                _person_name.NameSuffix = "";
            }
        }

        /// <summary>
        /// Natural order is prefix, given, middle, family, suffix, with each non-empty part after
        /// the prefix preceded by one space. With an empty prefix the result starts with a space;
        /// for example, given "B" and family "A" give " B A".
        /// </summary>
        public string ComposeFullNaturalPatientName(PersonName _person_name)
        {
            string name = _person_name.NamePrefix;

            if (_person_name.GivenName.Length > 0)
            {
                name += " " + _person_name.GivenName;
            }
            if (_person_name.MiddleName.Length > 0)
            {
                name += " " + _person_name.MiddleName;
            }
            if (_person_name.FamilyName.Length > 0)
            {
                name += " " + _person_name.FamilyName;
            }
            if (_person_name.NameSuffix.Length > 0)
            {
                name += " " + _person_name.NameSuffix;
            }
            return name;
        }

        /// <summary>
        /// DICOM order starts with family, then given, middle, prefix and suffix, joined by spaces
        /// instead of carets and skipping empty parts. For example, family "A", given "B" and
        /// suffix "C" give "A B C".
        /// </summary>
        public string ComposeFullDICOMPatientName(PersonName _person_name)
        {
            string name = _person_name.FamilyName;

            if (_person_name.GivenName.Length > 0)
            {
                name += " " + _person_name.GivenName;
            }
            if (_person_name.MiddleName.Length > 0)
            {
                name += " " + _person_name.MiddleName;
            }
            if (_person_name.NamePrefix.Length > 0)
            {
                name += " " + _person_name.NamePrefix;
            }
            if (_person_name.NameSuffix.Length > 0)
            {
                name += " " + _person_name.NameSuffix;
            }
            return name;
        }
    }
}
