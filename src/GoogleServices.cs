/*
 * Signs the user in with OAuth2 for read-only access to contacts, other contacts and the account
 * email, and keeps the resulting credential in _credential for later calls. Tokens are persisted
 * through SafeRegDataStore under the single key "user", so every method here reads and writes the
 * same stored token. LoginUserCheckAsync first tries to reuse that stored token, refreshing it if
 * expired, and falls back to the interactive LoginUserAsync, which hands the authorization URL to
 * the caller through ExternalUICodeReceiver. GetLoggedInUserEmail and Contacts depend on
 * _credential, so one of the login methods must run before them.
 */
using FTM.Shared;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Oauth2.v2;
using Google.Apis.PeopleService.v1;
using Google.Apis.Services;
using GoogleContacts.People;
using GoogleContacts.People.Model;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;


namespace GoogleContacts
{
    public partial class GoogleServices : IGoogleServices
    {
        // === Google API Settings
        private readonly string AppClientID;
        private readonly string AppClientSecret;

        // === Vars
        // Google API services
        private UserCredential _credential;
        // Data store to save access tokens
        SafeRegDataStore _dataStore;
        // The unique ID (within this app) for the current users's credential
        private readonly string _apiUserId = "user";

        public GoogleServices()
        {
            _dataStore = new SafeRegDataStore();
            AppClientID = Settings.Default.SGglClId;
            AppClientSecret = Settings.Default.SGglClS;
        }

        /// <summary>
        /// For login with OAuth2
        /// </summary>
        /// <param name="displayUrlCallback"></param>
        /// <param name="displayAlertIllegalScope"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task LoginUserAsync(Func<Func<int, Uri>, string, string> displayUrlCallback,
            Action displayAlertIllegalScope,
            CancellationToken ct = default(CancellationToken))
        {
            // The broker loads the token stored under "user" and only asks the receiver for a new
            // code when that token cannot be used; "select_account" makes the consent page show
            // the account chooser, and IncludeGrantedScopes lets the returned token also list
            // scopes granted earlier.
            _credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = new ClientSecrets
                {
                    ClientId = AppClientID,
                    ClientSecret = AppClientSecret
                },
                Prompt = "select_account",
                IncludeGrantedScopes = true,
            },
                new[] { PeopleServiceService.Scope.ContactsOtherReadonly, 
                    PeopleServiceService.Scope.ContactsReadonly, 
                    Oauth2Service.Scope.UserinfoEmail
                },
                _apiUserId, ct, _dataStore, new ExternalUICodeReceiver(displayUrlCallback));


            // Need all scopes
            if (_credential?.Token?.Scope?.Contains(PeopleServiceService.Scope.ContactsOtherReadonly) != true
                || _credential?.Token?.Scope?.Contains(PeopleServiceService.Scope.ContactsReadonly) != true
                || _credential?.Token?.Scope?.Contains(Oauth2Service.Scope.UserinfoEmail) != true)
            {
                // The user can untick scopes on the consent page, so the granted scope string is
                // checked for each of the three; a null scope counts as missing, and the
                // credential's token is then cleared so it is left without one.
                displayAlertIllegalScope?.Invoke();
                if(_credential?.Token != null)
                    _credential.Token = null;   
            }
        }

        public async Task LoginUserCheckAsync(Func<Func<int, Uri>, string, string> displayUrlCallback,
            Action displayAlertIllegalScope,
            CancellationToken ct = default(CancellationToken))
        {
            // Starts as true and is cleared only when a stored token carries all three scopes and
            // IsLoggedIn accepts it; any failure inside the try, such as a refresh that fails, is
            // swallowed and leaves it true so the interactive login runs.
            bool needLogin = true;
            try
            {
                using (var flow = new GoogleAuthorizationCodeFlow(
                    new GoogleAuthorizationCodeFlow.Initializer
                    {
                        ClientSecrets = new ClientSecrets
                        {
                            ClientId = AppClientID,
                            ClientSecret = AppClientSecret
                        },
                        IncludeGrantedScopes = true,
                        DataStore = _dataStore
                    }))
                {
                    // Reads the token saved in _dataStore under "user"; the result is null when
                    // nothing has been stored.
                    var token = flow.LoadTokenAsync(_apiUserId, CancellationToken.None).Result;

                    // Only an expired token is refreshed, and the refreshed token replaces the
                    // loaded one for the scope check below.
                    if (token != null && token.IsExpired(flow.Clock))
                    {
                        // Fails on logout: the refresh token is present, but the account is removed.
                        token = await flow.RefreshTokenAsync(_apiUserId, token.RefreshToken, ct);
                    }

                    // Right scopes
                    if (token?.Scope?.Contains(PeopleServiceService.Scope.ContactsOtherReadonly) == true 
                        && token?.Scope?.Contains(PeopleServiceService.Scope.ContactsReadonly) == true
                        && token?.Scope?.Contains(Oauth2Service.Scope.UserinfoEmail) == true)
                        needLogin = !IsLoggedIn;

                    // IsLoggedIn reloads the token from the store, so it also sees the refreshed
                    // one.
                    if (!needLogin)
                    {
                        // Builds the credential straight from the flow and token, which skips the
                        // broker and its browser step.
                        _credential = new UserCredential(flow, _apiUserId, token);
                    }
                }
            }
            catch { }

            if (needLogin)
            {
                // Reached with no usable token, a token missing a scope, or an error above.
                await LoginUserAsync(displayUrlCallback, displayAlertIllegalScope, ct);
            }
        }

        /// <summary>
        /// Reports only whether a token is stored and usable; its scopes are not checked, and any
        /// exception gives false.
        /// </summary>
        public bool IsLoggedIn { 
            get 
            {
                try
                {
                    using (var flow = new GoogleAuthorizationCodeFlow(
                        new GoogleAuthorizationCodeFlow.Initializer
                        {
                            ClientSecrets = new ClientSecrets
                            {
                                ClientId = AppClientID,
                                ClientSecret = AppClientSecret
                            },
                            DataStore = _dataStore
                        }))
                    {
                        // No code receiver is passed because only ShouldRequestAuthorizationCode
                        // is used, which treats a missing token, or an expired one with no refresh
                        // token, as needing a new code.
                        AuthorizationCodeInstalledApp authorizationCode = new AuthorizationCodeInstalledApp(flow, null);
                        TokenResponse token = flow.LoadTokenAsync(_apiUserId, CancellationToken.None).Result;
                        if (authorizationCode.ShouldRequestAuthorizationCode(token))
                            return false;
                        return true;
                    }
                }
                catch(Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Queries the user-info endpoint with the current credential, which needs the email scope
        /// requested at login.
        /// </summary>
        public async Task<string> GetLoggedInUserEmail(CancellationToken ct = default(CancellationToken))
        {
            if (_credential == null)
                throw new InvalidCredentialException("Credential is apsent");

            using (var srv = new Oauth2Service(new BaseClientService.Initializer() { HttpClientInitializer = _credential }))
            {
                var userdata = await srv.Userinfo.Get().ExecuteAsync(ct);
                return userdata.Email;
            }
        }

        /// <summary>
        /// Each read builds a new service around whatever _credential holds at that moment.
        /// </summary>
        public IGoogleContactsService Contacts 
        { 
            get
            {
                return new GoogleContactsService(_credential);
            }
        }

        /// <summary>
        /// Clearing the store erases every key, not only "user", and is skipped when IsLoggedIn is
        /// already false.
        /// </summary>
        public async Task Logout(CancellationToken ct = default(CancellationToken))
        {
            if (!IsLoggedIn)
                return;

            await _dataStore.ClearAsync();
        }

        /// <summary>
        /// An id such as "otherContacts/c123" splits into two parts whose prefix matches
        /// case-insensitively, so "c123" opens that person's page; a null or empty id, another
        /// prefix or any other number of slashes opens the contacts home page.
        /// </summary>
        public void OpenContactsDefaultApp(string contactId)
        {
            if (!String.IsNullOrEmpty(contactId))
            {
                string[] idParts = contactId.Split('/'); // people/asdasd-asdasd-asdasd;  otherContacts/nnnnnn-nnnn-nnnn
                                
                if(idParts != null && idParts.Length == 2)
                {
                    if (idParts[0].ToLowerInvariant() == "people" 
                        || idParts[0].ToLowerInvariant() == "othercontacts")
                    {
                        Utils.OpenUrlInBrowser("https://contacts.google.com/person/" + idParts[1]);
                        return;
                    }
                }
            }

            Utils.OpenUrlInBrowser("https://contacts.google.com/");
        }
    }
}
