/*
 * Builds a display record of a person's initials and full name, either from one full-name string
 * or from separate first and last names. The photo always starts empty, and Guid and
 * IsSinglePerson are set only by the full-name constructor.
 */
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using System;
using System.Linq;

namespace Tallatix.Kodo.Core.Infrastructure.DTO
{
    public class PersonInitials
    {
        public PersonInitials()
        {
            Initials = "";
            FullName = "";
            UserPhoto = null;
        }

        /// <summary>
        /// Initials come from the last two name parts, surname first. "Alpha Beta Gamma" splits
        /// into three parts, reverses to Gamma, Beta, Alpha, and yields "GB". A null separators
        /// array splits on white space.
        /// </summary>
        public PersonInitials(string fullname, string guid, Char[] separators)
        {
            UserPhoto = null;
            Initials = "";
            FullName = fullname;
            Guid = guid;
            IsSinglePerson = true;

            if (!string.IsNullOrEmpty(fullname))
            {
                var surnameFirst = fullname.Split(separators, StringSplitOptions.RemoveEmptyEntries).Reverse().ToArray();

                int c = 0;
                foreach (var item in surnameFirst)
                {
                    if (c >= 2)
                    {
                        break;
                    }
                    Initials = Initials + item[0].ToString();
                    c++;
                }
            }
        }

        /// <summary>
        /// Either name may be empty. ("", "Gamma") gives Initials "G" and FullName " Gamma" with a
        /// leading space, and two empty names leave both strings empty.
        /// </summary>
        public PersonInitials(string firstName, string lastName)
        {
            UserPhoto = null;
            Initials = "";
            FullName = "";

            if (!string.IsNullOrEmpty(firstName))
            {
                Initials = firstName[0].ToString();
                FullName = firstName;
            }

            if (!string.IsNullOrEmpty(lastName))
            {
                Initials = Initials + lastName[0].ToString();
                FullName = FullName + " " + lastName;
            }
        }

        public string FullName { get; set; }
        public string Guid { get; set; }

        public string Initials { get; set; }
        public bool IsSinglePerson { get; set; }

        public bool ShowPhoto { get; set; }
        public byte[] UserPhoto { get; set; }
    }
}
