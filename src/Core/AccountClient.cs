/*
 * Sends account registration and password changes to the Clan web API as form posts, and turns
 * every outcome into an AccountResult. RegisterAsync and ChangePasswordAsync each build a field
 * dictionary and pass it to PostAsync. PostAsync joins the route onto the base URL, sends
 * URL-encoded content and reads the reply body as text. Only a 200 reply counts as success.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CombatArms.Launcher.Core
{
    /// <summary>
    /// Outcome of an account operation. <see cref="Message"/> is the text to show the user:
    /// the server's reply body, or a local error text.
    /// </summary>
    public sealed class AccountResult
    {
        public bool Success;
        public string Message;

        public static AccountResult Ok(string message) { return new AccountResult { Success = true, Message = message }; }
        public static AccountResult Failed(string message) { return new AccountResult { Success = false, Message = message }; }
    }

    /// <summary>
    /// Talks to the Clan web API. The caller gets an AccountResult, never an exception;
    /// network failure included.
    /// </summary>
    public static class AccountClient
    {
        private const string NetworkErrorMessage = "Could not reach the server. Check your connection and try again.";

        public static Task<AccountResult> RegisterAsync(HttpClient http, string clanUrl, string login, string password, string invite, CancellationToken cancellationToken = default(CancellationToken))
        {
            var fields = new Dictionary<string, string>
            {
                { "login", login },
                { "password", password },
                { "invite", invite },
            };
            return PostAsync(http, clanUrl, "account/register", fields, cancellationToken);
        }

        /// <summary>
        /// The current password goes under the same "password" key that RegisterAsync uses, and the
        /// new one goes under "newPassword".
        /// </summary>
        public static Task<AccountResult> ChangePasswordAsync(HttpClient http, string clanUrl, string login, string currentPassword, string newPassword, CancellationToken cancellationToken = default(CancellationToken))
        {
            var fields = new Dictionary<string, string>
            {
                { "login", login },
                { "password", currentPassword },
                { "newPassword", newPassword },
            };
            return PostAsync(http, clanUrl, "account/password", fields, cancellationToken);
        }

        private static async Task<AccountResult> PostAsync(HttpClient http, string clanUrl, string route, Dictionary<string, string> fields, CancellationToken cancellationToken)
        {
            string url = UrlUtil.Combine(clanUrl, route);
            try
            {
                using (var content = new FormUrlEncodedContent(fields))
                using (HttpResponseMessage response = await http.PostAsync(url, content, cancellationToken).ConfigureAwait(false))
                {
                    // A null body is treated as empty. Trimming means a reply made only of
                    // whitespace counts as having no message.
                    string body = (await response.Content.ReadAsStringAsync().ConfigureAwait(false) ?? string.Empty).Trim();
                    // Only exactly 200 succeeds, so other 2xx codes such as 201 go to the failure
                    // branches. An empty success body becomes "ok".
                    if (response.StatusCode == HttpStatusCode.OK)
                        return AccountResult.Ok(body.Length > 0 ? body : "ok");

                    if (body.Length > 0)
                        return AccountResult.Failed(body);
                    // With no body, the numeric status is shown; a bare 403 gives "Request failed
                    // (403).".
                    return AccountResult.Failed("Request failed (" + ((int)response.StatusCode).ToString() + ").");
                }
            }
            catch (Exception)
            {
                // Every exception, including cancellation through the token and an HttpClient
                // timeout, maps to this one message, so callers cannot tell these cases apart.
                return AccountResult.Failed(NetworkErrorMessage);
            }
        }
    }
}
