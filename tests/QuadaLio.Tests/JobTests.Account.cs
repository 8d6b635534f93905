/*
 * End-to-end tests drive the signed-in shell view model against the in-process test server: each
 * starts a fresh JobWorld, registers a user, runs the shell's commands, waits with Until for the
 * view model to settle, and then checks the server store. The store is only read or written inside
 * a lock on its Gate, since the server handles requests on other threads. The tests cover points
 * sign-in and conversion, nickname and avatar edits, a font size surviving a restart, and ending
 * another device's session.
 */
using Avalonia.Headless.XUnit;
using QuadaLio.Infrastructure.Settings;
using QuadaLio.ViewModels;
using static QuadaLio.Tests.JobWorld;

namespace QuadaLio.Tests;

/// <summary>Points sign-in and convert, my profile and general settings through the shell.</summary>
[Collection("Jobs")]
public class JobAccountTests
{
    [AvaloniaFact]
    public async Task Points_sign_in_credits_points_once_a_day()
    {
        await using var world = await StartAsync();
        var mobile = NewMobile();
        var shell = await world.NewUserAsync("Max", mobile);
        // Seeds a sign-in dated yesterday in UTC, in the store's yyyy-MM-dd form, so the streak is
        // 1 before today and the total becomes 2 once today's sign-in lands.
        lock (world.Server.Store.Gate) world.Server.Store.SignIns[world.UserId(mobile)] = [DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd")];

        await Run(shell.RefreshPointsCommand);
        // Waiting here makes sure the refresh has loaded before signing in.
        await Until(() => shell.PointsContinuousSignDays == 1, "yesterday's sign-in still counts before today's");
        await Run(shell.PointsSignInCommand);
        await Until(() => shell.PointsTotalSignDays == 2 && !shell.CanSignInPoints, "signed in today");
        lock (world.Server.Store.Gate)
            Assert.True(world.Server.Store.Users[world.UserId(mobile)].Points > 0);
    }

    [AvaloniaFact]
    public async Task Points_converted_in_the_dialog_reach_the_wallet_balance()
    {
        await using var world = await StartAsync();
        var mobile = NewMobile();
        var shell = await world.NewUserAsync("Ola", mobile);
        // Sign-in gives 10 points a day; converting needs 100, so this test's own store call sets them.
        lock (world.Server.Store.Gate) world.Server.Store.Users[world.UserId(mobile)].Points = 150;

        await Run(shell.RefreshPointsCommand);
        await Until(() => shell.IsPointsConvertEntryVisible, "points loaded");
        await Run(shell.OpenPointsConvertDialogCommand);
        shell.PointsConvertInput = "100";
        await Run(shell.SubmitPointsConvertCommand);
        await Until(() => !shell.IsPointsConvertDialogOpen, "dialog closes once converted");
        lock (world.Server.Store.Gate)
            Assert.Equal((50L, 1m), (world.Server.Store.Users[world.UserId(mobile)].Points, world.Server.Store.Users[world.UserId(mobile)].Balance));
    }

    [AvaloniaFact]
    public async Task Saving_my_nickname_updates_the_profile_on_the_server_and_my_display_name()
    {
        await using var world = await StartAsync();
        var mobile = NewMobile();
        var shell = await world.NewUserAsync("Ned", mobile);
        // The profile id stays empty until the profile has loaded, and editing must wait for it.
        await Until(() => shell.MyProfileUserId != "", "my profile loaded");

        await Run(shell.StartMyProfileNicknameEditCommand);
        shell.MyProfileEditNickname = "Ned Renamed";
        await Run(shell.SaveMyProfileNicknameCommand);
        await Until(() => !shell.IsMyProfileNicknameEditing, "nickname saved");
        lock (world.Server.Store.Gate)
            Assert.Equal("Ned Renamed", world.Server.Store.Users[world.UserId(mobile)].Nickname);
        // The shell's display name follows the saved nickname without a reload.
        Assert.Equal("Ned Renamed", shell.DisplayName);
    }

    [AvaloniaFact]
    public async Task Uploaded_avatar_shows_on_the_navigation_rail()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Ava");
        var file = Path.Combine(world.DataFolder, "avatar.png");
        // A real 8x8 PNG, so the upload carries a readable image.
        using (var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(8, 8))
            await SixLabors.ImageSharp.ImageExtensions.SaveAsPngAsync(image, file);

        // Awaited directly, so the avatar URL is set by the time it returns.
        await shell.UploadMyProfileAvatarAsync(file);
        Assert.NotEqual("", shell.MyProfileAvatarUrl);
        Assert.Equal(shell.MyProfileAvatarUrl, shell.UserAvatarUrl);
    }

    [AvaloniaFact]
    public async Task Font_size_choice_is_saved_and_restored_after_restart()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Ola");

        await Run(shell.SelectGeneralFontSizeCommand, "large");
        Assert.True(shell.IsGeneralFontLargeSelected);
        // Settings are saved asynchronously; a fresh store is loaded each poll, so the check reads
        // what was written.
        await Until(() => new ClientSettingsStore().Load().FontSizeMode == "large", "settings saved");
        await shell.DisposeAsync();

        // The restarted host goes through startup again and must restore the large font from the
        // saved settings, as on a real restart.
        var restarted = world.NewHost();
        await world.PassStartupAsync(restarted);
        var again = Assert.IsType<ShellViewModel>(restarted.CurrentPage);
        Assert.True(again.IsGeneralFontLargeSelected);
    }
}

/// <summary>Logged-in devices through the shell's settings.</summary>
[Collection("Jobs")]
public class JobDeviceTests
{
    [AvaloniaFact]
    public async Task Other_device_is_listed_and_terminating_it_signs_it_out()
    {
        await using var world = await StartAsync();
        var mobile = NewMobile();
        var shell = await world.NewUserAsync("Xan", mobile);
        // A second login with the same mobile number, giving two sessions for one user.
        var other = await world.SecondDeviceAsync(mobile);

        await Run(shell.RefreshDeviceSettingsCommand);
        await Until(() => shell.DeviceSessionItems.Count == 2, "both devices listed");
        await Run(shell.TerminateOtherDevicesCommand);
        // Ending other devices first asks for confirmation; this command carries it out.
        await Run(shell.ConfirmDialogConfirmCommand);

        // Polls with the other session until the server rejects it with ApiRequestException, which
        // shows that session was ended.
        await UntilAsync(async () =>
        {
            try { await new QuadaLio.Infrastructure.Users.UserService().GetMeAsync(other, CancellationToken.None); return false; }
            catch (QuadaLio.Infrastructure.Http.ApiRequestException) { return true; }
        }, "other device signed out");
        await Run(shell.RefreshDeviceSettingsCommand);
        // The list is refreshed again because ending the session does not itself reload it.
        await Until(() => shell.DeviceSessionItems.Count == 1, "only this device left");
    }
}
