using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;

namespace SWGLauncher.Services;

/// <summary>
/// The launcher's half of the self-service account server: registration only, nothing
/// else. The form rules live here too so a bad submission fails fast before anything
/// goes on the wire.
/// </summary>
public static partial class AccountService
{
    /// <summary>The registration endpoint.</summary>
    public const string RegisterUrl = "https://launcher-accounts.example/register.php";

    public const int MinUsername = 3, MaxUsername = 20;
    public const int MinPassword = 6, MaxPassword = 32;

    /// <summary>ASCII letters, digits and underscores only.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9_]+$")]
    private static partial Regex UsernamePattern();

    /// <summary>
    /// The class covers '!', '#' to '&amp;', '(' to '[' and ']' to '~', which is printable ASCII
    /// minus space, double quote, single quote and backslash.
    /// </summary>
    [GeneratedRegex(@"^[!#-&(-\[\]-~]+$")]
    private static partial Regex PasswordPattern();

    /// <summary>
    /// The registration form's rules, checked before anything goes on the wire: null
    /// when they hold, otherwise the one message to show.
    /// </summary>
    public static string? Validate(string username, string password, string confirm)
    {
        // The length is checked apart from the pattern so that empty or over-long names get the
        // same single message as bad characters.
        if (username.Length < MinUsername || username.Length > MaxUsername || !UsernamePattern().IsMatch(username))
        {
            return $"Usernames are {MinUsername} to {MaxUsername} letters, numbers or underscores.";
        }
        if (password.Length < MinPassword || password.Length > MaxPassword)
        {
            return $"Passwords are {MinPassword} to {MaxPassword} characters.";
        }
        // Visible ASCII only: no spaces, control characters, quotes or backslashes.
        if (!PasswordPattern().IsMatch(password))
        {
            return "Passwords can't contain spaces, quotes or backslashes.";
        }
        if (password != confirm)
        {
            return "The passwords don't match.";
        }
        return null;
    }

    /// <summary>
    /// Registers an account on the self-service server. Returns the server's own
    /// wording with true/false: false covers both an invalid submission and being
    /// unable to reach the server, and either way the player stays on the form.
    /// </summary>
    public static Task<(bool ok, string message)> CreateAsync(HttpClient http, string username, string password, string url = RegisterUrl)
        => PostAsync(http, url, username, password);

    private static async Task<(bool ok, string message)> PostAsync(HttpClient http, string url, string username, string password)
    {
        HttpResponseMessage response;
        try
        {
            // Any send failure, including a timeout or a DNS error, becomes the connection message
            // instead of an exception.
            response = await http.PostAsJsonAsync(url, new { Username = username, Password = password });
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the account server. Check your connection and try again.");
        }
        using (response)
        {
            try
            {
                var body = await response.Content.ReadFromJsonAsync<RegisterResponse>(new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (body is not null && !string.IsNullOrWhiteSpace(body.Message))
                {
                    // Success needs both the server's ok flag and a 2xx status, so an ok body on
                    // an error status still counts as a failure.
                    return (body.Ok && response.IsSuccessStatusCode, body.Message);
                }
            }
            catch (Exception)
            {
                // Not our JSON (an HTML error page, a proxy): fall through to the status.
            }
            // This is reached when the body is unreadable or has no message. Only the status code
            // is shown, for example "(502)".
            return (false, $"The account server returned an error ({(int)response.StatusCode}). Try again later.");
        }
    }

    private sealed class RegisterResponse
    {
        public bool Ok { get; init; }
        public string? Message { get; init; }
    }
}
