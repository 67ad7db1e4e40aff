using pl.elmetix.eViewCore;
using pl.elmetix.MyDeskViewerP;

namespace MyDeskViewer.Tests;

public class MachineAccessTests
{
    [Fact]
    public async Task LoadsThisMachineAndStoresThePasswordAndPreferenceTheServerKeeps()
    {
        var snapshot = await MacMachineAccessService.LoadAsync(default);
        // The machine ID is nine digits with no leading zero, for example 123456789.
        Assert.Matches("^[1-9][0-9]{8}$", snapshot.MachineId);
        Assert.Equal(snapshot.MachineId, MacIdentity.GetBestDeviceId(null));
        Assert.True(snapshot.Password.Length >= 3);

        // " ab " is refused, while " abcd " is stored and returned as "abcd". So the password is
        // trimmed before the length check: trimmed, "ab" is 2 characters and too short, and "abcd"
        // is 4 and accepted.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => MacMachineAccessService.SetPasswordAsync(" ab ", default));
        Assert.Equal("abcd", await MacMachineAccessService.SetPasswordAsync(" abcd ", default));
        // The call returns the value it stored: true here, and false at the end, which puts the
        // switch back for later tests.
        Assert.True(await MacMachineAccessService.SetAllowWithoutPasswordAsync(true, default));
        // Record equality compares the ID, the password and the flag together.
        Assert.Equal(new MacMachineAccessSnapshot(snapshot.MachineId, "abcd", true), await MacMachineAccessService.LoadAsync(default));
        Assert.False(await MacMachineAccessService.SetAllowWithoutPasswordAsync(false, default));
    }

    [Fact]
    public async Task CustomIdMustBeLowercaseAndFree()
    {
        // "Bad ID" has uppercase letters and a space, so it is refused with an ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => MacMachineAccessService.SetAliasAsync("Bad ID", default));
        // Random six-digit suffixes keep these aliases apart from ones taken earlier in the same
        // server process.
        var mine = "pc" + Random.Shared.Next(100000, 999999);
        Assert.Equal(mine, await MacMachineAccessService.SetAliasAsync(mine, default));
        Assert.Equal(mine, await MacMachineAccessService.GetAliasAsync(default));

        var taken = "office" + Random.Shared.Next(100000, 999999);
        // A second machine, with its own ID and secret, claims the alias through an api made with
        // a null token. The service must then find the alias taken on the server.
        using (var otherMachine = new api(null))
            await otherMachine.SetMachineAliasAsync("987654321", "other-machine-secret", taken, default);
        // A taken alias throws with this exact message and leaves the alias set earlier in place.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => MacMachineAccessService.SetAliasAsync(taken, default));
        Assert.Equal("This custom ID is already in use.", error.Message);
        Assert.Equal(mine, await MacMachineAccessService.GetAliasAsync(default));
    }

    [Fact]
    public async Task SecondSignInChecksThePassword()
    {
        // Signing in with an unknown email creates the account with that password. A later sign-in
        // with the same email is checked against it.
        var email = await TestEnvironment.SignInNewAccountAsync("right-password");
        Assert.Equal(email, MacLoginSessionService.Email);
        // A wrong password gives an EViewApiException whose Code carries the server's error code.
        var error = await Assert.ThrowsAsync<EViewApiException>(() => MacLoginSessionService.SignInAsync(email, "wrong-password", null, default));
        Assert.Equal("invalid_credentials", error.Code);
        await MacLoginSessionService.SignInAsync(email, "right-password", null, default);
        Assert.True(MacLoginSessionService.IsSignedIn);
    }
}
