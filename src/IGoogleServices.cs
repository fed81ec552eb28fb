using GoogleContacts.People;
using System;
using System.Threading.Tasks;
using System.Threading;
using Google.Apis.PeopleService.v1;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using GoogleContacts.People.Model;
using Google.Apis.Util.Store;
using System.Resources;
using Google.Apis.Oauth2.v2;

namespace GoogleContacts
{
    /// <summary>
    /// The login, logout and e-mail calls return tasks, and each one's token defaults to none, so
    /// callers may leave it out. Both login methods take the same two callbacks: one is given a
    /// Func from int to Uri and a string and returns a string, and the other takes no arguments.
    /// </summary>
    public partial interface IGoogleServices
    {
        /// <summary>
        /// Login to Google Contacts
        /// Connects the current user to an account. We must have scopes set up to make api calls.
        /// </summary>
        /// <returns>async Task</returns>
        Task LoginUserAsync(Func<Func<int, Uri>, string, string> displayUrlCallback, Action displayAlertIllegalScope, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Check if the user is logged into Google Contacts
        /// Not checking for scopes may allow for faster refresh of an access token
        /// </summary>
        /// <returns>async Task</returns>
        Task LoginUserCheckAsync(Func<Func<int, Uri>, string, string> displayUrlCallback, Action displayAlertIllegalScope, CancellationToken ct  = default(CancellationToken));

        /// <summary>
        /// Logs the current user out of the account.
        /// </summary>
        /// <returns>async Task</returns>
        Task Logout(CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Google People Service
        /// </summary>
        People.IGoogleContactsService Contacts { get; }

        /// <summary>
        /// Is the user logged in
        /// </summary>
        bool IsLoggedIn { get; }

        /// <summary>
        /// Return the email address of the logged in user
        /// </summary>
        Task<string> GetLoggedInUserEmail(CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Navigate to the contact in the default Google Contacts app
        /// </summary>
        void OpenContactsDefaultApp(string contactId);
    }
}
