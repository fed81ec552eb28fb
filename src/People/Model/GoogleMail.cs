/*
 * Adapts a People API EmailAddress to IEmailAddress, exposing its Value as Address.
 */
using Google.Apis.PeopleService.v1.Data;
using TaldaTor.Shared.Contacts;

namespace GoogleContacts.People.Model
{
    internal class GoogleMail : IEmailAddress
    {
        private EmailAddress _gea;

        public GoogleMail(EmailAddress gea)
        {
            _gea = gea;
        }

        public string Address 
        {
            get { return _gea.Value; }
        }
    }
}
