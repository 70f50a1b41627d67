/*
 * Exercises Account against the stub account server that the shared collection fixture starts,
 * making live requests. Each test registers its own login, so the tests can share one server and
 * its data file in any order. Together they cover sign-in, device activation, and how refused
 * requests surface as AccountException with a status and a message.
 */
using System.Net;
using Xunit;

namespace CalviRio.Tests;

[Collection("account service")]
public class AccountTests(AccountService service)
{
    private readonly Account account = new(service.Updates);

    [Fact]
    public async Task SignInAnswersATokenAndTheAccount()
    {
        // The login is registered with capitals but answered in lower case, and the sign-in below
        // uses only the lower-case form.
        var registered = await account.Request("register", new { login = "Sign@Example.test", password = "correct horse", link = "" });
        Assert.Equal("sign@example.test", registered["account"]!["email"]!.GetValue<string>());
        Assert.False(string.IsNullOrEmpty(registered["deviceClaim"]?.GetValue<string>()));

        var signedIn = await account.Request("login", new { login = "sign@example.test", password = "correct horse", link = "" });
        var me = await account.Request("me", token: signedIn["token"]!.GetValue<string>());
        Assert.Equal(registered["account"]!["id"]!.GetValue<string>(), me["account"]!["id"]!.GetValue<string>());
    }

    [Fact]
    public async Task AConfirmedClaimEndsThePendingStateAndDropsTheHostToken()
    {
        var signedIn = await account.Request("register", new { login = "claim@example.test", password = "correct horse", link = "" });
        // A second Account over an identity folder beside the updates folder, inside the fixture's
        // temporary directory, so its activation state is kept apart from the first instance's.
        var device = new Account(Directory.CreateDirectory(Path.Combine(service.Updates, "..", "identity")).FullName);

        await device.Activate(signedIn["account"]!.AsObject(), signedIn["token"]!.GetValue<string>(), signedIn["deviceClaim"]!.GetValue<string>());

        Assert.False(device.ClaimPending);
        Assert.Equal(1, device.ConfirmedDeviceClaims);
        Assert.Null(device.HostToken);
        Assert.Equal(signedIn["token"]!.GetValue<string>(), device.Token);
    }

    [Fact]
    public async Task FailuresBecomeAccountExceptions()
    {
        await account.Request("register", new { login = "refused@example.test", password = "correct horse", link = "" });

        var refused = await Assert.ThrowsAsync<AccountException>(() =>
            account.Request("login", new { login = "refused@example.test", password = "wrong horse", link = "" }));
        Assert.Equal(HttpStatusCode.Forbidden, refused.Status);
        Assert.Equal("账号或密码不正确。", refused.Message);

        // Codes are requested first; the reset with a made-up code must then still fail with the
        // wrong-code message.
        await account.Request("codes", new { login = "refused@example.test" });
        var wrongCode = await Assert.ThrowsAsync<AccountException>(() =>
            account.Request("reset-password", new { login = "refused@example.test", code = "not-a-code", password = "new horse!" }));
        Assert.Equal("验证码不正确或已过期。", wrongCode.Message);

        var unknown = await Assert.ThrowsAsync<AccountException>(() => account.Request("devices", token: "unknown"));
        Assert.Equal(HttpStatusCode.Unauthorized, unknown.Status);
    }
}
