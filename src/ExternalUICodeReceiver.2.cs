using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace GoogleContacts
{
    /// <summary>
    /// Hands the sign-in URL to a caller-supplied callback, which shows it and returns the full
    /// redirect URL the browser reached; that URL is parsed into the authorization response.
    /// </summary>
    internal class ExternalUICodeReceiver : ICodeReceiver
    {
        /// <summary>
        /// Receives GetRequestURL, to build the request URL for a chosen port, and the default
        /// redirect URI; it returns the redirect response URL, or null or empty when the page could
        /// not be shown.
        /// </summary>
        Func<Func<int, Uri>, string, string> _displayUrlCallback;
        AuthorizationCodeRequestUrl _aUrl = null;

        // Port should be 4501
        // Redirect URL should be http://127.0.0.1:4501
        public ExternalUICodeReceiver(Func<Func<int, Uri>, string, string> displayUrlCallback)
        {
            _displayUrlCallback = displayUrlCallback;
        }

        public string RedirectUri => "http://127.0.0.1:4501";

        public string RedirectUriFormat => "http://127.0.0.1:{0}";

        public Uri GetRequestURL(int port)
        {
            // ReceiveCodeAsync sets this, so any earlier call gets null.
            if (_aUrl is null)
            {
                return null;
            }
            _aUrl.RedirectUri = string.Format(RedirectUriFormat, port);
            return _aUrl.Build();
        }

        public async Task<AuthorizationCodeResponseUrl> ReceiveCodeAsync(AuthorizationCodeRequestUrl url, CancellationToken taskCancellationToken)
        {
            // Must be set before the callback runs, because the callback calls GetRequestURL.
            _aUrl = url;
            var tt = url.Build().AbsoluteUri;
            string s;
            try
            {
                s = _displayUrlCallback(GetRequestURL, RedirectUri);
            }
            catch (Exception e)
            {
                throw new NotSupportedException("Failed to launch browser with \"" + tt + "\" for authorization. See inner exception for details.", e);
            }

            if (String.IsNullOrEmpty(s))
            {
                throw new NotSupportedException("Failed to launch browser with \"" + tt + "\" for authorization; platform not supported.");
            }

            // A response ending in '#' is URL-decoded before parsing; any other is parsed as
            // returned.
            if (s[s.Length - 1] == '#')
            {
                s = HttpUtility.UrlDecode(s);
            }
            return await ParseResponse(s, taskCancellationToken);
        }

        private Task<AuthorizationCodeResponseUrl> ParseResponse(string redirectResponse, CancellationToken taskCancellationToken = default)
        {
            return Task.Run(() => new AuthorizationCodeResponseUrl(redirectResponse));
        }
    }
}
