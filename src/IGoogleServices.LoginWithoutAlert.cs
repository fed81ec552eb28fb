/*
 * Declares the sign-in operation that GoogleServices implements.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GoogleContacts
{
    public partial interface IGoogleServices
    {
        Task LoginUserAsync(Func<Func<int, Uri>, string, string> displayUrlCallback, CancellationToken ct = default);
    }
}
