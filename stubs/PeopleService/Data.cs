// Stands in for the data types of the NuGet package Google.Apis.PeopleService.v1, which is not
// served here: only the members that src/ reads, under the People API's JSON names.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.PeopleService.v1.Data
{
    public class Person
    {
        [JsonProperty("resourceName")] public virtual string ResourceName { get; set; }
        [JsonProperty("names")] public virtual IList<Name> Names { get; set; }
        [JsonProperty("emailAddresses")] public virtual IList<EmailAddress> EmailAddresses { get; set; }
        [JsonProperty("birthdays")] public virtual IList<Birthday> Birthdays { get; set; }
        [JsonProperty("photos")] public virtual IList<Photo> Photos { get; set; }
        [JsonProperty("phoneNumbers")] public virtual IList<PhoneNumber> PhoneNumbers { get; set; }
        [JsonProperty("memberships")] public virtual IList<Membership> Memberships { get; set; }
    }

    public class Name
    {
        [JsonProperty("displayName")] public virtual string DisplayName { get; set; }
        [JsonProperty("familyName")] public virtual string FamilyName { get; set; }
        [JsonProperty("givenName")] public virtual string GivenName { get; set; }
        [JsonProperty("middleName")] public virtual string MiddleName { get; set; }
        [JsonProperty("honorificPrefix")] public virtual string HonorificPrefix { get; set; }
        [JsonProperty("honorificSuffix")] public virtual string HonorificSuffix { get; set; }
    }

    public class EmailAddress
    {
        [JsonProperty("value")] public virtual string Value { get; set; }
    }

    public class Birthday
    {
        [JsonProperty("date")] public virtual Date Date { get; set; }
    }

    public class Date
    {
        [JsonProperty("year")] public virtual int? Year { get; set; }
        [JsonProperty("month")] public virtual int? Month { get; set; }
        [JsonProperty("day")] public virtual int? Day { get; set; }
    }

    public class Photo
    {
        [JsonProperty("url")] public virtual string Url { get; set; }
    }

    /// <summary>
    /// Unlike the real class, this one has no Value, so a number that arrives only as value reads
    /// as an entry whose CanonicalForm is null.
    /// </summary>
    public class PhoneNumber
    {
        [JsonProperty("canonicalForm")] public virtual string CanonicalForm { get; set; }
    }

    public class Membership
    {
        [JsonProperty("contactGroupMembership")] public virtual ContactGroupMembership ContactGroupMembership { get; set; }
    }

    public class ContactGroupMembership
    {
        [JsonProperty("contactGroupResourceName")] public virtual string ContactGroupResourceName { get; set; }
    }

    public class ContactGroup
    {
        [JsonProperty("resourceName")] public virtual string ResourceName { get; set; }
        [JsonProperty("name")] public virtual string Name { get; set; }
    }

    public class ListConnectionsResponse
    {
        [JsonProperty("connections")] public virtual IList<Person> Connections { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    }

    public class ListContactGroupsResponse
    {
        [JsonProperty("contactGroups")] public virtual IList<ContactGroup> ContactGroups { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    }

    public class ListOtherContactsResponse
    {
        [JsonProperty("otherContacts")] public virtual IList<Person> OtherContacts { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    }
}
