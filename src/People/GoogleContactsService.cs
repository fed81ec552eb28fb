/*
 * Reads the signed-in user's contacts, contact groups and other contacts from the People API with
 * the credential it was given. Each of the three lists is requested page by page, passing the
 * previous response's next-page token until it comes back empty. Contacts and groups are then
 * linked both ways by group resource name. The result is one flat sequence: contacts first, then
 * only the groups that at least one contact belongs to, then the other contacts.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.PeopleService.v1;
using Google.Apis.Services;
using GoogleContacts.People.Model;
using MyFamily.Shared.Contacts;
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
        public async Task<IEnumerable<IContactItem>> GetContactsAsync(CancellationToken ct = default(CancellationToken))
        {

            using (var peopleService = new PeopleServiceService(new BaseClientService.Initializer()
            { HttpClientInitializer = _credential }))
            {
                // Keyed by resource name, so a resource name repeated in the response would make
                // Add throw.
                Dictionary<string, GoogleContact> contactsReceived = new Dictionary<string, GoogleContact>();
                Dictionary<string, GoogleGroup> groupsReceived = new Dictionary<string, GoogleGroup>();
                
                // Holds only groups that some contact references, so empty groups are left out of
                // the result.
                Dictionary<string, GoogleGroup> groupsUsed = new Dictionary<string, GoogleGroup>();

                string nextPageToken = null;
                do
                {
                    var contactsRequest = peopleService.People.Connections.List("people/me");
                    // Only these person fields are returned, and GoogleContact is built from them.
                    contactsRequest.PersonFields = "names,emailAddresses,birthdays,photos,memberships,phoneNumbers,genders";
                    contactsRequest.PageToken = nextPageToken;
                    var connectionsResponse = await contactsRequest.ExecuteAsync(ct);
                    var connections = connectionsResponse.Connections;
                    // Connections is null on a page with no entries.
                    if (connections != null)
                    {
                        foreach (var gp in connections)
                        {
                            contactsReceived.Add(gp.ResourceName, new GoogleContact(gp));
                        }
                    }
                    nextPageToken = connectionsResponse.NextPageToken;

                } while (!string.IsNullOrEmpty(nextPageToken));



                nextPageToken = null;
                //Groups
                do {
                    var addressBookReq = peopleService.ContactGroups.List();
                    addressBookReq.PageToken = nextPageToken;
                    var groupsResponse = await addressBookReq.ExecuteAsync(ct);
                    if (groupsResponse.ContactGroups != null)
                    {
                        foreach(var gg in groupsResponse.ContactGroups)
                        {
                            // A group whose resource name came back twice would also make Add
                            // throw here.
                            groupsReceived.Add(gg.ResourceName, new GoogleGroup(gg));
                        }
                    }

                    nextPageToken = groupsResponse.NextPageToken;
                } while (!string.IsNullOrEmpty(nextPageToken));


                // Bind contacts and groups
                foreach(var contact in contactsReceived.Values)
                {
                    foreach(var group_id in contact.GoogleGroupsResourceNames)
                    {
                        GoogleGroup value = null;
                        // A membership naming a group not in groupsReceived is skipped, so the
                        // contact simply gets no link for it.
                        if (groupsReceived.TryGetValue(group_id, out value))
                        {
                            contact.AddGroup(value);
                            // The link goes both ways, and groupsUsed records each group only once
                            // however many contacts join it.
                            value.AddContact(contact);
                            // Add to used
                            if(!groupsUsed.ContainsKey(group_id))
                                groupsUsed.Add(group_id, value);
                        }
                    }
                }

                // Stays null if no page returned other contacts; the null is turned into an empty
                // sequence in the return.
                IEnumerable<GoogleContact> otherContacts = null;
                nextPageToken = null;
                do {
                    var otherReq = peopleService.OtherContacts.List();
                    // Other contacts are read with a narrower mask than connections, with no
                    // birthdays, memberships or genders, so they never join a group.
                    otherReq.ReadMask = "emailAddresses,names,photos,phoneNumbers";
                    otherReq.PageToken = nextPageToken;
                    var otherResponse = await otherReq.ExecuteAsync(ct);
                    if (otherResponse.OtherContacts != null)
                    {
                        // Select and Concat are deferred, so these GoogleContact objects are
                        // created when the returned sequence is enumerated, and again on each
                        // enumeration.
                        otherContacts = (otherContacts ?? Enumerable.Empty<GoogleContact>())
                            .Concat(otherResponse.OtherContacts.Select(gp => { return new GoogleContact(gp); }));
                    }
                    nextPageToken = otherResponse.NextPageToken;
                } while (!string.IsNullOrEmpty(nextPageToken));

                // Groups go into the sequence as IContactItem next to contacts, which is why the
                // first Concat names that type.
                return contactsReceived.Values
                    .Concat<IContactItem>(groupsUsed.Values)
                    .Concat(otherContacts ?? Enumerable.Empty<GoogleContact>());
            }
        }
    }
}
