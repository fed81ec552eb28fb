/*
 * Tests GoogleServices end to end: signing in through a browser callback, reusing and refreshing
 * the saved token, signing in again after revocation, reading contacts and groups, logging out and
 * opening the contacts site. The tests share state through Settings.Default.SGglDt, which holds
 * the saved token as JSON with a "user" object. LoginUserAsync writes that value, and a later
 * LoginUserCheckAsync on a fresh instance reads it. SignIn builds the callback that plays the
 * browser: it requests the sign-in address and hands the redirect target back to the service.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using FTM.Shared;
using Google.Apis.PeopleService.v1.Data;
using GoogleContacts;
using MyFamily.Shared.Contacts;
using Newtonsoft.Json.Linq;
using Xunit;

// Settings.Default is one store for the whole run, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GoogleContacts.Tests
{
    /// <summary>
    /// Runs under stubs/run: Google's servers and the browser are the stand-ins of stubs/, with the
    /// accounts of stubs/google.json.
    /// </summary>
    public class GoogleServicesTests
    {
        const string Ana = "ana@example.com";
        const string Bob = "bob@example.com"; // his tokens are expired as soon as they are issued
        const string EmailScope = "https://www.googleapis.com/auth/userinfo.email";

        /// <summary>
        /// Redirects are not followed, so the sign-in response's Location header, which is the
        /// address the callback must return, stays readable.
        /// </summary>
        static readonly HttpClient Browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        /// <summary>
        /// Passed wherever the sign-in page must not be reached; if the service calls it, the
        /// exception surfaces, either directly or wrapped as in
        /// SignInPageNotShownEndsInNotSupported.
        /// </summary>
        static readonly Func<Func<int, Uri>, string, string> NotShown =
            (getRequestUrl, redirectUri) => throw new InvalidOperationException("the sign-in page was shown");

        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with SGglDt emptied and
        /// saved.
        /// </summary>
        public GoogleServicesTests()
        {
            Settings.Default.SGglDt = string.Empty;
            Settings.Default.Save();
        }

        /// <summary>
        /// The browser's part: opens the sign-in page as the account that loginHint names, with
        /// untickedScope taken out of the address, and returns the address it is sent on to.
        /// </summary>
        static Func<Func<int, Uri>, string, string> SignIn(string loginHint = null, string untickedScope = null)
        {
            // The callback receives a function that builds the request address from an int and the
            // redirect address; this callback does not use the redirect address.
            return (getRequestUrl, redirectUri) =>
            {
                string url = getRequestUrl(4501).AbsoluteUri;
                if (loginHint != null)
                    url += "&login_hint=" + Uri.EscapeDataString(loginHint);
                if (untickedScope != null)
                    url = url.Replace(Uri.EscapeDataString(untickedScope), "");
                // Blocks on the request and returns the Location value exactly as sent.
                return Browser.GetAsync(url).Result.Headers.Location.OriginalString;
            };
        }

        /// <summary>
        /// Reads the "user" object of the token JSON saved in SGglDt.
        /// </summary>
        static JToken SavedToken()
        {
            return JObject.Parse(Settings.Default.SGglDt)["user"];
        }

        [Fact]
        public async Task SignInGivesTheAccountsEmail()
        {
            var google = new GoogleServices();
            bool alerted = false;

            // The second argument is the alert callback; without a hint the account signed in is
            // Ana.
            await google.LoginUserAsync(SignIn(), () => alerted = true);

            Assert.False(alerted);
            Assert.True(google.IsLoggedIn);
            Assert.Equal(Ana, await google.GetLoggedInUserEmail());
        }

        [Fact]
        public async Task SignInWithoutAlertPicksTheHintedAccount()
        {
            var google = new GoogleServices();

            // This overload takes a CancellationToken instead of an alert.
            await google.LoginUserAsync(SignIn(Bob), CancellationToken.None);

            Assert.True(google.IsLoggedIn);
            Assert.Equal(Bob, await google.GetLoggedInUserEmail());
        }

        [Fact]
        public async Task UntickedScopeCallsTheAlert()
        {
            bool alerted = false;

            await new GoogleServices().LoginUserAsync(SignIn(untickedScope: EmailScope), () => alerted = true);

            Assert.True(alerted);
        }

        [Fact]
        public async Task SignInPageNotShownEndsInNotSupported()
        {
            var google = new GoogleServices();

            // A callback that returns an empty address and one that throws both end in
            // NotSupportedException; the thrown exception is kept as InnerException.
            await Assert.ThrowsAsync<NotSupportedException>(() => google.LoginUserAsync((url, redirect) => "", null));
            var failed = await Assert.ThrowsAsync<NotSupportedException>(() => google.LoginUserAsync(NotShown, null));
            Assert.IsType<InvalidOperationException>(failed.InnerException);
        }

        [Fact]
        public async Task CheckUsesTheSavedTokenWithoutSignIn()
        {
            // The first instance saves a token; the second checks with NotShown, so success proves
            // the saved token was used, and an unchanged access token proves no refresh.
            await new GoogleServices().LoginUserAsync(SignIn(), null);
            string accessToken = (string)SavedToken()["access_token"];
            var google = new GoogleServices();

            await google.LoginUserCheckAsync(NotShown, null);

            Assert.Equal(accessToken, (string)SavedToken()["access_token"]);
            Assert.Equal(Ana, await google.GetLoggedInUserEmail());
        }

        [Fact]
        public async Task CheckRefreshesAnExpiredToken()
        {
            // Because Bob's access token is already expired, the check must refresh it, which
            // yields a different access token.
            await new GoogleServices().LoginUserAsync(SignIn(Bob), null);
            string accessToken = (string)SavedToken()["access_token"];
            var google = new GoogleServices();

            await google.LoginUserCheckAsync(NotShown, null);

            Assert.NotEqual(accessToken, (string)SavedToken()["access_token"]);
            Assert.Equal(Bob, await google.GetLoggedInUserEmail());
        }

        [Fact]
        public async Task CheckSignsInAgainWhenTheRefreshTokenWasRevoked()
        {
            await new GoogleServices().LoginUserAsync(SignIn(Bob), null);
            // Revoking the refresh token makes refreshing fail, so the check has to show the
            // sign-in page.
            var revoke = await Browser.PostAsync("https://oauth2.googleapis.com/revoke?token=" + SavedToken()["refresh_token"], null);
            Assert.True(revoke.IsSuccessStatusCode);
            var google = new GoogleServices();
            bool? loggedInWhenShown = null;

            await google.LoginUserCheckAsync((getRequestUrl, redirectUri) =>
            {
                // Records IsLoggedIn at the moment the page is shown; false means the failed
                // session was dropped before signing in again, here as Ana.
                loggedInWhenShown = google.IsLoggedIn;
                return SignIn()(getRequestUrl, redirectUri);
            }, null);

            Assert.False(loggedInWhenShown);
            Assert.Equal(Ana, await google.GetLoggedInUserEmail());
        }

        [Fact]
        public async Task EmailBeforeSignInThrows()
        {
            // With no token saved or signed in, asking for the email throws
            // InvalidCredentialException.
            await Assert.ThrowsAsync<InvalidCredentialException>(() => new GoogleServices().GetLoggedInUserEmail());
        }

        [Fact]
        public async Task ContactsComeFromEveryPageBoundToTheirGroups()
        {
            var google = new GoogleServices();
            await google.LoginUserAsync(SignIn(), null);

            // Contacts from every page come first, then the groups that have members, then other
            // contacts.
            var items = (await google.Contacts.GetContactsAsync()).ToList();

            // Groups without members (friends) and unlisted ones (starred) are left out; other
            // contacts come last.
            Assert.Equal(new[] { "people/c1001", "people/c1002", "people/c1003", "contactGroups/family", "contactGroups/work",
                "otherContacts/c3001", "otherContacts/c3002", "otherContacts/c3003" },
                items.Select(i => i.ProviderID));
            Assert.All(items, i => Assert.Equal(ContactProvider.GoogleContact, i.Provider));
            var ada = (IContact)items[0];
            Assert.Equal("Ada Lovelace", ada.Name.DisplayName);
            Assert.Equal(new[] { "ada@example.com", "ada.king@example.org" }, ada.EmailAddresses.Select(e => e.Address));
            Assert.Equal(new DateTime(1604, 12, 10), ada.Birthday);
            Assert.Equal(new[] { "+442079460018" }, ada.Phones);
            Assert.Equal("https://lh3.googleusercontent.com/contacts/ada", ((Photo)ada.Photo).Url);
            Assert.Equal(new[] { "Family" }, ada.Memberships.Select(g => g.Name));
            Assert.Equal(new[] { "Family", "Work" }, ((IContact)items[1]).Memberships.Select(g => g.Name));
            Assert.Null(((IContact)items[2]).Birthday); // given only as text
            var family = (IContactGroup)items[3];
            // A group lists as members only the contacts that name it.
            Assert.Equal(new[] { "people/c1001", "people/c1002" }, family.GroupContacts.Select(c => c.ProviderID));
        }

        [Fact]
        public async Task LogoutSignsOut()
        {
            var google = new GoogleServices();
            // Logging out before any sign-in does not throw and leaves SGglDt empty.
            await google.Logout();
            Assert.Equal(string.Empty, Settings.Default.SGglDt);
            await google.LoginUserAsync(SignIn(), null);

            await google.Logout();

            Assert.False(google.IsLoggedIn);
        }

        [Fact]
        public async Task OpenContactsDefaultAppOpensThePerson()
        {
            // The opened addresses are appended to the file that BROWSER_LOG names, one per line,
            // not necessarily before the call returns, so the test polls the file.
            string log = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("BROWSER_LOG", log);
            var google = new GoogleServices();

            google.OpenContactsDefaultApp("people/c1001");
            await WaitForLines(log, 1);
            // An id with an extra path segment opens the contacts home page instead of a person.
            google.OpenContactsDefaultApp("people/c1001/photos");
            var opened = await WaitForLines(log, 2);

            Assert.Equal(new[] { "https://contacts.google.com/person/c1001", "https://contacts.google.com/" }, opened);
        }

        static async Task<string[]> WaitForLines(string path, int count)
        {
            // Polls up to 100 times at 100 ms, about 10 seconds, and then returns whatever lines
            // exist, even if fewer than count.
            for (int i = 0; i < 100 && File.ReadAllLines(path).Length < count; i++)
                await Task.Delay(100);
            return File.ReadAllLines(path);
        }
    }
}
