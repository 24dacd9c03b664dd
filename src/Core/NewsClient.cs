using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace CombatArms.Launcher.Core
{
    /// <summary>
    /// GET news under the Clan URL. Null on any non-200 status, an empty body or any failure,
    /// which keeps the news card hidden.
    /// </summary>
    public static class NewsClient
    {
        public static async Task<string> FetchAsync(HttpClient http, string clanUrl)
        {
            try
            {
                using (HttpResponseMessage response = await http.GetAsync(UrlUtil.Combine(clanUrl, "news")).ConfigureAwait(false))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        return null;
                    string body = (await response.Content.ReadAsStringAsync().ConfigureAwait(false) ?? string.Empty).Trim();
                    return body.Length > 0 ? body : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
