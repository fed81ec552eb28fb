/*
 * Reads all of the signed-in user's contacts from the People API using the credential passed to
 * the constructor. Contacts come from two lists, connections and "other contacts". Each list is
 * fetched page by page. Every Person is wrapped in a GoogleContact.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.PeopleService.v1;
using Google.Apis.PeopleService.v1.Data;
using Google.Apis.Services;
using GoogleContacts.People.Model;
using TaldaTor.Shared.Contacts;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GoogleContacts.People
{
    public class GoogleContactsService : IGoogleContactsService
    {
        private UserCredential _credential;

        public GoogleContactsService(UserCredential credential)
        {            
            _credential = credential;
        }

        public async Task<IEnumerable<IContact>> GetContactsAsync(CancellationToken ct = default)
        {
            using (PeopleServiceService peopleService = new PeopleServiceService(new BaseClientService.Initializer
            {
                HttpClientInitializer = _credential
            }))
            {
                // contacts stays null until a page actually returns connections. A page token that
                // is null or empty means there are no more pages.
                IEnumerable<GoogleContact> contacts = null;
                string nextPageToken = null;
                do
                {
                    var contactsRequest = peopleService.People.Connections.List("people/me");
                    contactsRequest.PersonFields = "names,emailAddresses";
                    contactsRequest.PageToken = nextPageToken;
                    var connectionsResponse = await contactsRequest.ExecuteAsync(ct);
                    var persons = connectionsResponse.Connections;
                    if (persons != null)
                    {
                        // Concat and Select are deferred, so GoogleContact wrappers are built when
                        // the result is enumerated. Enumerating the result again builds new
                        // wrappers. The fetched Person objects are already in memory, so disposing
                        // the service does not affect this.
                        contacts = (contacts ?? Enumerable.Empty<GoogleContact>())
                            .Concat(persons.Select((Person gp) => { return new GoogleContact(gp); }));
                    }
                    nextPageToken = connectionsResponse.NextPageToken;
                } while (!string.IsNullOrEmpty(nextPageToken));

                // The same page loop runs again for "other contacts". This list takes its field
                // selection through ReadMask rather than PersonFields.
                IEnumerable<GoogleContact> otherContacts = null;
                nextPageToken = null;
                do
                {
                    var otherReq = peopleService.OtherContacts.List();
                    otherReq.ReadMask = "emailAddresses,names";
                    otherReq.PageToken = nextPageToken;
                    var otherResponse = await otherReq.ExecuteAsync(ct);
                    if (otherResponse.OtherContacts != null)
                    {
                        otherContacts = (otherContacts ?? Enumerable.Empty<GoogleContact>())
                            .Concat(otherResponse.OtherContacts.Select((Person gp) => { return new GoogleContact(gp); }));
                    }
                    nextPageToken = otherResponse.NextPageToken;
                } while (!string.IsNullOrEmpty(nextPageToken));
                // Connections come first and other contacts follow. No duplicates are removed. If
                // both lists are empty, the result is an empty sequence, not null.
                return (contacts ?? Enumerable.Empty<GoogleContact>())
                    .Concat(otherContacts ?? Enumerable.Empty<GoogleContact>());
            }
        }
    }
}
