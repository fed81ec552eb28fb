using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace GoogleContacts
{
    /// <summary>
    /// Implements IReceiver interface for local devices - desktop, console, mobile, etc.
    /// </summary>
    /// <remarks>
    /// Works with code page redirect.
    /// </remarks>
    internal class ExternalUICodeReceiver : ICodeReceiver
    {
        /// <summary>
        /// The callback gets a function that builds the request URL for a given port, plus the
        /// default redirect URI. It returns the full redirect URL the browser ended on. A null or
        /// empty return is treated as unsupported.
        /// </summary>
        private Func<Func<int, Uri>, string, string> _displayUrlCallback = null;
        public ExternalUICodeReceiver(Func<Func<int, Uri>, string, string> displayUrlCallback)
        {
            _displayUrlCallback = displayUrlCallback;
        }

        /// <summary>
        /// Gets the redirect URI. Value = <c>http://127.0.0.1:4501</c>.
        /// </summary>
        public string RedirectUri { get { return "http://127.0.0.1:4501"; } }

        /// <summary>
        /// Gets the format to build a custom redirect URI that contains the port, i.e. <c>http://127.0.0.1:{0}</c>.
        /// </summary>
        public string RedirectUriFormat { get { return "http://127.0.0.1:{0}"; } }

        private AuthorizationCodeRequestUrl _requestUrl;
        public Uri GetRequestURL(int port)
        {
            if( _requestUrl == null )
                return null;

            _requestUrl.RedirectUri = String.Format(RedirectUriFormat, port);
            return _requestUrl.Build();
        }


        /// <summary>
        /// Receives the authorization code.
        /// </summary>
        /// <param name="url">An authorization code request URI.</param>
        /// <param name="taskCancellationToken">Cancellation token to cancel an operation.</param>
        /// <returns>URI of the response.</returns>
        public async System.Threading.Tasks.Task<AuthorizationCodeResponseUrl> ReceiveCodeAsync(AuthorizationCodeRequestUrl url, CancellationToken taskCancellationToken)
        {
            _requestUrl = url;
            // Builds the Authorization URL.
            var authorizationUrl = url.Build().AbsoluteUri;

            // Lets the caller display the authorization URL.
            string responseUrl = null;
            // Any exception from the callback is rethrown as NotSupportedException, with the
            // authorization URL in the message.
            try
            {
                responseUrl = _displayUrlCallback.Invoke(GetRequestURL, RedirectUri);
            }
            catch (Exception ex)
            {
                throw new NotSupportedException(
                   "Failed to launch browser with \"" + authorizationUrl + "\" for authorization. See inner exception for details.",
                   ex
               );
            }

            if (String.IsNullOrEmpty(responseUrl))
            {
                throw new NotSupportedException(
                    "Failed to launch browser with \"" + authorizationUrl + "\" for authorization; platform not supported."
                );
            }
            // A response ending in '#' is URL-decoded before parsing. Any other response is parsed
            // as given.
            if (responseUrl[responseUrl.Length - 1] == '#')
                responseUrl = HttpUtility.UrlDecode(responseUrl);

            return await ParseResponse(responseUrl, taskCancellationToken);

        }

        /// <summary>
        /// AuthorizationCodeResponseUrl splits the query into code, state and error fields.
        /// </summary>
        private async Task<AuthorizationCodeResponseUrl> ParseResponse(string redirectResponse, 
            CancellationToken taskCancellationToken = default(CancellationToken))
        {
            return await Task.Run(() => {
                // It takes the query alone, so the address up to '?' is dropped.
                return new AuthorizationCodeResponseUrl(redirectResponse.Substring(redirectResponse.IndexOf('?') + 1));
            });
        }
    }
}
