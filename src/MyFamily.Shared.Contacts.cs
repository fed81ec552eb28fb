/*
 * Provider-neutral, read-only contracts through which callers see contacts and groups without
 * touching People API types. Both share an ID and a provider tag. Contacts point to their groups
 * and groups list their members, so the two reference each other.
 */
using System;
using System.Collections.Generic;

namespace MyFamily.Shared.Contacts
{
    public enum ContactProvider
    {
        GoogleContact
    }

    /// <summary>
    /// A contact or a group, as a provider returns it.
    /// </summary>
    public interface IContactItem
    {
        string ProviderID { get; }
        ContactProvider Provider { get; }
    }

    public interface IContact : IContactItem
    {
        IEnumerable<IEmailAddress> EmailAddresses { get; }
        IName Name { get; }
        DateTime? Birthday { get; }
        object Photo { get; }
        string Note { get; }
        IEnumerable<IContactGroup> Memberships { get; }
        IEnumerable<string> Phones { get; }
    }

    public interface IContactGroup : IContactItem
    {
        string Name { get; }
        /// <summary>
        /// Members are typed as IContactItem, so by type a group may hold contacts as well as other
        /// groups.
        /// </summary>
        IEnumerable<IContactItem> GroupContacts { get; }
    }

    public interface IEmailAddress
    {
        string Address { get; }
    }

    public interface IName
    {
        string DisplayName { get; }
        string Prefix { get; }
        string GivenName { get; }
        string FamilyName { get; }
        string MiddleName { get; }
        string Suffix { get; }
    }
}
