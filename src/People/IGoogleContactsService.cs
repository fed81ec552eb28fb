/*
 * Declares a contact source that returns every contact asynchronously and can be cancelled.
 */
using TaldaTor.Shared.Contacts;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GoogleContacts.People
{
    public interface IGoogleContactsService
    {
        Task<IEnumerable<IContact>> GetContactsAsync(CancellationToken ct = default);
    }
}
