/*
 * Copies name parts from a Person into read-only properties once, at construction.
 */
using Google.Apis.PeopleService.v1.Data;
using TaldaTor.Shared.Contacts;

namespace GoogleContacts.People.Model
{
    internal class GoogleName : IName
    {
        public GoogleName(Person person)
        {
            // When the person is null or has no names, every property stays null.
            if (person != null)
            {
                if (person.Names?.Count > 0)
                {
                    // Only the first entry in Names is used. Any further entries are ignored.
                    var gn = person.Names[0];
                    DisplayName = gn.DisplayName;
                    Prefix = gn.HonorificPrefix;
                    FamilyName = gn.FamilyName;
                    MiddleName = gn.MiddleName;
                    Suffix = gn.HonorificSuffix;
                    GivenName = gn.GivenName;
                }
            }
            
        }

        public string DisplayName { get; }

        public string Prefix { get; }

        public string GivenName { get; }

        public string FamilyName { get; }

        public string MiddleName { get; }

        public string Suffix { get; }
    }
}
