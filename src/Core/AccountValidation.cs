/*
 * Checks account form input locally, returning an error text to show, or null when the value
 * passes.
 */
using System.Text.RegularExpressions;

namespace CombatArms.Launcher.Core
{
    /// <summary>
    /// Client-side sanity checks only. The login rule is 3-20 of A-Z a-z 0-9 _.
    /// </summary>
    public static class AccountValidation
    {
        private static readonly Regex LoginPattern = new Regex(@"^[A-Za-z0-9_]{3,20}$", RegexOptions.Compiled);

        public static string ValidateLogin(string login)
        {
            // A null login fails instead of throwing. Because the pattern is anchored, the whole
            // string must match, so "ab" or a 21-character name is rejected.
            if (login == null || !LoginPattern.IsMatch(login))
                return "Login must be 3-20 letters, digits, or underscores.";
            return null;
        }

        public static string ValidatePassword(string password)
        {
            // Length counts UTF-16 chars. Null and empty both fail the first test.
            if (string.IsNullOrEmpty(password) || password.Length < 8 || password.Length > 32)
                return "Password must be 8-32 characters.";
            // Trim strips any whitespace, not only spaces, so a trailing tab is also rejected.
            if (password != password.Trim())
                return "Password must not start or end with a space.";
            return null;
        }

        public static string ValidateConfirmPassword(string password, string confirm)
        {
            // The comparison is ordinal, so case matters, and two nulls count as matching.
            if (!string.Equals(password, confirm, System.StringComparison.Ordinal))
                return "Passwords do not match.";
            return null;
        }

        public static string ValidateInvite(string invite)
        {
            if (string.IsNullOrWhiteSpace(invite))
                return "An invite code is required.";
            return null;
        }
    }
}
