using System.Net.Http;
using SWGLauncher.Services;

namespace SWGLauncher.Tests;

public class AccountServiceTests
{
    [Theory]
    [InlineData("ab", "secret1", "secret1", "Usernames are")]
    [InlineData("han solo", "secret1", "secret1", "Usernames are")]
    [InlineData("han_solo", "short", "short", "6 to 32")]
    [InlineData("han_solo", "has space", "has space", "can't contain")]
    [InlineData("han_solo", "secret1", "secret2", "don't match")]
    [InlineData("Han_Solo7", "s3cr#t!~", "s3cr#t!~", null)]
    public void Validate_HoldsEachRule(string username, string password, string confirm, string? message)
    {
        string? problem = AccountService.Validate(username, password, confirm);
        // A valid row has both the expected message and the problem null, and every failing row
        // has both set.
        Assert.Equal(message is null, problem is null);
        // On the valid row this compares an empty string with an empty string, so only the failing
        // rows check wording.
        Assert.Contains(message ?? "", problem ?? "");
    }
}

public class AccountServiceCreateTests
{
    [Fact]
    public async Task Create_GivesTheServersAnswer()
    {
        using var dir = new TempDir();
        var server = await StandIn.StartAsync(dir.Folder("www"));
        var http = new HttpClient();
        string url = server.Url + "register.php";

        var (ok, message) = await AccountService.CreateAsync(http, "Han_Solo", "secret1", url);
        Assert.True(ok);
        Assert.Contains("created", message);
        (ok, message) = await AccountService.CreateAsync(http, "han_solo", "secret1", url);
        Assert.False(ok);
        Assert.Contains("taken", message);
        // Another path gets the stand-in's 404, with no JSON of the server's.
        (ok, message) = await AccountService.CreateAsync(http, "Leia", "secret1", server.Url + "nothing/register.php");
        Assert.False(ok);
        Assert.Contains("(404)", message);

        // Once the server is stopped the request can't connect at all, which gives a different
        // message from an HTTP error.
        await server.DisposeAsync();
        (ok, message) = await AccountService.CreateAsync(http, "Leia", "secret1", url);
        Assert.False(ok);
        Assert.StartsWith("Couldn't reach", message);
    }
}
