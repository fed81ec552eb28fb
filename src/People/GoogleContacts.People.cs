/*
 * Declares the contract for loading the user's contacts asynchronously as shared contact items.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using MyFamily.Shared.Contacts;

namespace GoogleContacts.People
{
    public interface IGoogleContactsService
    {
        Task<IEnumerable<IContactItem>> GetContactsAsync(CancellationToken ct = default(CancellationToken));
    }
}
