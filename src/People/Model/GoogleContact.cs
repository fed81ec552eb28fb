/*
 * Exposes one People API Person through the shared IContact interface, building the email and name
 * wrappers only on first access.
 */
using Google.Apis.PeopleService.v1.Data;
using TaldaTor.Shared.Contacts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GoogleContacts.People.Model
{
    public class GoogleContact : IContact, IDisposable
    {
        private Person _person;
        private IEnumerable<IEmailAddress> _emails;
        private GoogleName _name;

        internal GoogleContact(Person person)
        {
            _person = person;
        }

        public IEnumerable<IEmailAddress> EmailAddresses 
        {
            get
            {
                // The wrapped list is built once with ToList and cached, so later reads return the
                // same GoogleMail objects.
                if (_emails is null)
                {
                    if (_person.EmailAddresses != null)
                    {
                        _emails = _person.EmailAddresses.Select((EmailAddress gea) => { return new GoogleMail(gea); }).ToList();
                    }
                    else
                    {
                        _emails = Enumerable.Empty<IEmailAddress>();
                    }
                }
                return _emails;
            }
        }

        public IName Name
        {
            get {
                if (_name is null)
                {
                    _name = new GoogleName(_person);
                }
                return _name;
            }
        }

        public DateTime? Birthday
        {
            get 
            {
                // Birthdays with no date or no year are skipped. The earliest remaining date is
                // returned. Min over an empty sequence of DateTime? gives null. For example,
                // entries 1990-05-02 and one with no year give 1990-05-02.
                return (_person.Birthdays ?? Enumerable.Empty<Birthday>()).Where((Birthday bd) => {
                    var dt = bd.Date;
                    if (dt == null)
                    {
                        return false;
                    }
                    return dt.Year.HasValue;
                }).Min((Birthday bd) => { return (DateTime?)new DateTime(bd.Date.Year.Value, bd.Date.Month.GetValueOrDefault(), bd.Date.Day.GetValueOrDefault()); });
            }
        }

        public void Dispose()
        {
        }
    }
}
