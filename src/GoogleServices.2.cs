using System;
using System.Threading;
using System.Threading.Tasks;
using GoogleContacts.People;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Oauth2.v2;
using Google.Apis.PeopleService.v1;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using System.Security.Authentication;
using FTM.Shared;

namespace GoogleContacts
{
    /// <summary>
    /// Sign-in for one fixed user key, "user". The token is kept in one shared setting, so every
    /// instance sees the same saved sign-in.
    /// </summary>
    public class GoogleServices : IGoogleServices
    {
        private readonly string AppClientID;
        private readonly string AppClientSecret;
        private readonly string _apiUserId = "user";
        private UserCredential _credential;
        private SafeRegDataStore _dataStore;
        
        public GoogleServices()
        {
            _dataStore = new SafeRegDataStore();
            AppClientID = Settings.Default.SGglClId;
            AppClientSecret = Settings.Default.SGglClS;
        }
        
        public async Task LoginUserAsync(
                Func<Func<int, Uri>, string, string> displayUrlCallback,
                CancellationToken ct = default)
        {
            // "select_account" makes Google show the account chooser even with one account signed
            // in; IncludeGrantedScopes keeps scopes granted earlier.
            var df = new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = new ClientSecrets { ClientId = AppClientID, ClientSecret = AppClientSecret },                
                Prompt = "select_account",
                IncludeGrantedScopes = true
            };

            // A usable saved token is loaded from _dataStore first; the browser is opened through
            // the receiver only when there is none. GetLoggedInUserEmail needs the e-mail scope.
            _credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(df, 
                new string[] {
                    PeopleServiceService.Scope.ContactsOtherReadonly,
                    PeopleServiceService.Scope.ContactsReadonly,
                    Oauth2Service.Scope.UserinfoEmail
                }, _apiUserId, ct, _dataStore, new ExternalUICodeReceiver(displayUrlCallback));
        }

        /// <summary>
        /// A new service on every get; before LoginUserAsync it wraps a null credential.
        /// </summary>
        public IGoogleContactsService Contacts
        {
            get { return new GoogleContactsService(_credential); }
        }

        /// <summary>
        /// Checks the saved token, not _credential, so this can be true in a new instance before
        /// LoginUserAsync. Any failure reading the token counts as signed out.
        /// </summary>
        public bool IsLoggedIn
        {
            get
            {
                try
                {
                    var df = new GoogleAuthorizationCodeFlow.Initializer
                    {
                        ClientSecrets = new ClientSecrets { ClientId = AppClientID, ClientSecret = AppClientSecret },
                        DataStore = _dataStore
                    };

                    using (var flow = new GoogleAuthorizationCodeFlow(df))
                    {
                        var broker = new AuthorizationCodeInstalledApp(flow, null);
                        // A property getter cannot await, so the load is waited on.
                        var token = flow.LoadTokenAsync(_apiUserId, CancellationToken.None).Result;
                        return !broker.ShouldRequestAuthorizationCode(token);
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public async Task<string> GetLoggedInUserEmail(CancellationToken ct = default)
        {
            // Needs LoginUserAsync in this instance; a saved token alone is not enough.
            if (_credential is null)
                throw new InvalidCredentialException("Credential is apsent");

            using (Oauth2Service srv = new Oauth2Service(new BaseClientService.Initializer
            {
                HttpClientInitializer = _credential
            }))
            {
                return (await srv.Userinfo.Get().ExecuteAsync(ct)).Email;
            }            
        }

        /// <summary>
        /// Clears the stored token only; _credential stays set in this instance.
        /// </summary>
        public async Task Logout(CancellationToken ct = default)
        {
            if (!IsLoggedIn)
                return;
            await _dataStore.ClearAsync();
        }
    }
}
