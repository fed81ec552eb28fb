/*
 * Adapts Google People API records to the shared contact interfaces. A GoogleContact wraps one
 * Person and builds its views on demand: it caches the email and name views and re-reads the other
 * properties from the Person on each access. GoogleGroup copies a contact group's name and
 * resource name when it is built. Contacts and groups keep lists of each other that are filled
 * only through the internal AddGroup and AddContact methods. GoogleMail and GoogleName are thin
 * views over an email entry and the first name entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MyFamily.Shared.Contacts;

using Google.Apis.PeopleService.v1.Data;

namespace GoogleContacts.People.Model
{
    public class GoogleContact : IContact, IDisposable
    {
        private Person _person;
        private IEnumerable<IEmailAddress> _emails;
        private List<GoogleGroup> _memberships = new List<GoogleGroup>();
        private GoogleName _name;
        internal GoogleContact(Person person)
        {
            _person = person;
        }

        public IEnumerable<IEmailAddress> EmailAddresses
        {
            get
            {
                // The list is built on first read and then cached, so later changes to the
                // Person's email list are not seen by this property.
                if (_emails == null)
                {
                    if (_person.EmailAddresses != null)
                    {
                        // ToList fixes the wrappers, so every read returns the same GoogleMail
                        // instances.
                        _emails = (from gea in _person.EmailAddresses
                                   select new GoogleMail(gea)).ToList();
                    } else {
                        _emails = Enumerable.Empty<IEmailAddress>();
                    }
                }
                return _emails;
            }
        }

        public IName Name
        {
            get
            {
                if (_name == null)
                {
                    // GoogleName copies its values when it is constructed, so this cached view
                    // also ignores later edits to the Person's names.
                    _name = new GoogleName(_person);
                }
                return _name;
            }
        }

        public DateTime? Birthday
        {
            get
            {
                if (_person.Birthdays == null || _person.Birthdays.Count == 0)
                {
                    return null;
                }
                // The earliest birthday wins. Missing parts are filled in: no year gives 1604 and
                // no month or day gives 1, so March 14 with no year becomes 1604-03-14. Entries
                // given only as text have no date and are skipped; with none left it is null.
                return _person.Birthdays.Where(bd => bd.Date != null).Min(bd => (DateTime?)new DateTime(bd.Date.Year.GetValueOrDefault(1604), bd.Date.Month.GetValueOrDefault(1), bd.Date.Day.GetValueOrDefault(1)));
            }
        }

        public object Photo
        {
            get
            {
                // Returns the first non-null entry of the photo list as the API object itself, not
                // image data. It is null when the list is missing or holds only nulls.
                return _person.Photos?.Where(x => x != null).FirstOrDefault();
            }
        }

        public string Note { get; }

        public void Dispose()
        {
        }

        /// <summary>
        /// Exposes the live internal list, which is empty until AddGroup runs, so groups added
        /// later still show up through this property.
        /// </summary>
        public IEnumerable<IContactGroup> Memberships
        {
            get
            {
                return _memberships;
            }
        }

        public IEnumerable<string> Phones
        {
            get
            {
                if (_person.PhoneNumbers == null)
                {
                    return Enumerable.Empty<string>();
                }
                // The query is lazy and re-reads the phone list each time it is enumerated. A
                // number that has no canonical form yields null rather than being skipped.
                return from ph in _person.PhoneNumbers
                       select ph.CanonicalForm;
            }
        }
        internal IEnumerable<string> GoogleGroupsResourceNames
        {
            get
            {
                if (_person.Memberships == null)
                {
                    return Enumerable.Empty<string>();
                }
                // One name per contact group membership, in the person's order; others, such as a
                // domain membership, name no group.
                return from pm in _person.Memberships
                       where pm.ContactGroupMembership != null
                       select pm.ContactGroupMembership.ContactGroupResourceName;
            }
        }

        public string ProviderID { get { return _person.ResourceName; } }

        public ContactProvider Provider { get { return ContactProvider.GoogleContact; } }

        /// <summary>
        /// There is no duplicate check, so adding the same group twice lists it twice.
        /// </summary>
        internal void AddGroup(GoogleGroup group) { _memberships.Add(group); }
    }

    public class GoogleGroup : IContactGroup
    {
        List<IContactItem> _groupContacts = new List<IContactItem>();

        /// <summary>
        /// Only the name and resource name are copied here. Member contacts come later, only
        /// through AddContact.
        /// </summary>
        internal GoogleGroup(ContactGroup group)
        {
            this.Name = group.Name;
            this.ProviderID = group.ResourceName;
        }
        public IEnumerable<IContactItem> GroupContacts
        {
            get
            {
                return _groupContacts;
            }
        }

        public string Name { get; private set; }

        public string ProviderID { get; }

        public ContactProvider Provider { get { return ContactProvider.GoogleContact; } }

        /// <summary>
        /// As with AddGroup, duplicates are kept.
        /// </summary>
        internal void AddContact(IContactItem contact) { _groupContacts.Add(contact); }

    }

    class GoogleMail : IEmailAddress
    {
        private EmailAddress _gea;

        public GoogleMail(EmailAddress gea)
        {
            this._gea = gea;
        }
        public string Address
        {
            get
            {
                return _gea.Value;
            }
        }
    }

    class GoogleName : IName
    {
        public GoogleName(Person person)
        {
            if (person != null)
            {
                // If Names is null, the count comparison is null > 0, which is false. The name
                // properties then all stay null. Only the first name entry is ever used.
                if (person.Names?.Count > 0)
                {
                    var googleName = person.Names[0];
                    this.DisplayName = googleName.DisplayName;
                    this.Prefix = googleName.HonorificPrefix;
                    this.FamilyName = googleName.FamilyName;
                    this.MiddleName = googleName.MiddleName;
                    this.Suffix = googleName.HonorificSuffix;
                    this.GivenName = googleName.GivenName;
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
