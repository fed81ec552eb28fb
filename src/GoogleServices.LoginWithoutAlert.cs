/*
 * Signs the user in to Google with OAuth and keeps the resulting credential in _credential for
 * later API calls. The flow asks for read-only access to contacts and "other contacts" plus the
 * user's email address. The token is stored in _dataStore under _apiUserId. An
 * ExternalUICodeReceiver built from displayUrlCallback is passed to the broker to collect the
 * authorization code.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Oauth2.v2;
using Google.Apis.PeopleService.v1;

namespace GoogleContacts
{
    public partial class GoogleServices : IGoogleServices
    {
        public async Task LoginUserAsync(
                Func<Func<int, Uri>, string, string> displayUrlCallback,
                CancellationToken ct = default)
        {
            // Prompt "select_account" makes Google show its account chooser. IncludeGrantedScopes
            // asks that scopes granted earlier be added to this grant.
            var initializer = new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = new ClientSecrets { ClientId = AppClientID, ClientSecret = AppClientSecret },                
                Prompt = "select_account",
                IncludeGrantedScopes = true
            };

            // The broker first looks in _dataStore for a token saved under _apiUserId. Only when
            // none is usable does it go through the code receiver.
            _credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(initializer, 
                new string[] {
                    PeopleServiceService.Scope.ContactsOtherReadonly,
                    PeopleServiceService.Scope.ContactsReadonly,
                    Oauth2Service.Scope.UserinfoEmail
                }, _apiUserId, ct, _dataStore, new ExternalUICodeReceiver(displayUrlCallback));
        }
    }
}
