/*
 * Runs settings-related jobs end to end: the endpoint dialog, support debug login, the update
 * overlay, privacy, chat wallpaper, notification sound and cache clearing. Some tests use a
 * signed-in shell from NewUserAsync. Others build a host and pass startup to reach pages around
 * the shell, or restart it to prove a setting persisted. Checks go beyond view-model state to the
 * server store, the settings file or the disk where the effect lands.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Settings;
using QuadaLio.ViewModels;
using QuadaLio.Views;
using static QuadaLio.Tests.JobWorld;

namespace QuadaLio.Tests;

/// <summary>Entry settings, support debug, version update, privacy, chat wallpaper, sounds, storage.</summary>
[Collection("Jobs")]
public class JobSettingsTests
{
    [AvaloniaFact]
    public async Task Shell_entry_dialog_tells_why_an_address_fails_and_switches_to_the_best_node()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Eli");
        await Run(shell.OpenEndpointSettingsCommand);
        // A loopback address on port 1, where no server is expected, forces the resolve to fail.
        shell.EndpointDialogUrl = "http://127.0.0.1:1";
        await Run(shell.ApplyEndpointSettingsCommand);
        // The status must name the failing address once resolving stops.
        await Until(() => !shell.IsResolvingEndpoint && shell.EndpointStatusText.Contains("127.0.0.1:1"), "bad address reported");

        await Run(shell.SwitchEndpointCommand);
        // Switching probes nodes, so this wait gets a longer timeout than the default.
        await Until(() => shell.EndpointStatusText.StartsWith("已切换到节点"), "switched to the best node", timeoutMs: 20000);
    }

    [AvaloniaFact]
    public async Task Support_debug_ticket_opens_the_users_account_and_ending_it_returns_to_mine()
    {
        await using var world = await StartAsync();
        var host = world.NewHost();
        await world.PassStartupAsync(host);
        var mine = await world.RegisterAsync(host, NewMobile(), "Staff");
        var user = await world.PeerAsync();

        host.OpenSupportDebugDialog();
        // The store issues a debug ticket for the peer's account, which is embedded in the code
        // the dialog accepts.
        host.SetSupportDebugCode("draratix://debug-login?ticket=" + world.Server.Store.IssueDebugTicket(long.Parse(user.UserId)));
        await Run(host.ActivateSupportDebugCommand);
        await Until(() => host.IsSupportDebugActive && host.CurrentPage is ShellViewModel s && s.ChatAppearanceUserId == user.UserId, "debug shell of the user", host);

        await Run(host.EndSupportDebugCommand);
        await Until(() => !host.IsSupportDebugActive && host.CurrentPage is ShellViewModel s && s.ChatAppearanceUserId == mine.ChatAppearanceUserId, "back to my account", host, 20000); // the end notice alone may take 8 s
        // Ending the session must also leave no debug token on the server.
        lock (world.Server.Store.Gate) Assert.Empty(world.Server.Store.DebugTokens);
    }

    [AvaloniaFact]
    public async Task Newer_release_on_the_server_shows_the_update_overlay_until_later()
    {
        await using var world = await StartAsync();
        // The newer version is set before the host starts, so the update check sees it.
        world.Server.Store.Options.LatestVersion = "1.2.0";
        var host = world.NewHost();
        await world.PassStartupAsync(host);

        // Activation is invoked directly, running the update check that shows the overlay.
        await host.Updates.OnActivatedAsync();
        Assert.True(host.Updates.IsVisible);
        Assert.Contains("1.2.0", host.Updates.TargetVersionText);
        await Run(host.Updates.LaterCommand);
        Assert.False(host.Updates.IsVisible);
    }

    [AvaloniaFact]
    public async Task With_verification_off_others_add_me_at_once()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Una");
        await Until(() => shell.MyProfileUserId != "", "my profile loaded");
        shell.MyProfileAddFriendRequiresVerification = false;
        // The property change is saved in the background, so the test waits before a peer tries to
        // add the user.
        await Until(() => !shell.MyProfileAddFriendRequiresVerification, "privacy saved");

        var peer = await world.PeerAsync();
        // With verification off, the application returns true and the peer becomes a friend with
        // no approval step.
        Assert.True(await new FriendService().SendApplicationAsync(peer, shell.MyProfileUserId, "hi", CancellationToken.None));
        await Run(shell.RefreshContactsCommand);
        await Until(() => shell.ContactFriends.Any(f => f.FriendId == peer.UserId), "peer listed without an application");
    }

    [AvaloniaFact]
    public async Task Chat_wallpaper_picture_is_drawn_behind_the_messages_after_restart_until_default()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Wen");
        var picture = Path.Combine(world.DataFolder, "wall.png");
        using (var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(8, 8))
            await SixLabors.ImageSharp.ImageExtensions.SaveAsPngAsync(image, picture);
        await shell.SetChatWallpaperAsync(picture);
        // Disposing the shell and starting a new host stands for an application restart.
        await shell.DisposeAsync();

        var restarted = world.NewHost();
        await world.PassStartupAsync(restarted);
        // Startup is expected to land straight on the shell, since the session survives the
        // restart.
        var again = Assert.IsType<ShellViewModel>(restarted.CurrentPage);
        var window = new Window { Content = new ShellView { DataContext = again } };
        window.Show();
        // The wallpaper brush is drawn on the panel that holds the messages list, so the list's
        // parent is checked.
        var messages = (Panel)window.GetVisualDescendants().OfType<ListBox>().Single(l => l.Name == "MessagesListBox").GetVisualParent()!;
        Assert.IsType<ImageBrush>(messages.Background);

        // The photo's path is captured before reset so its deletion from disk can be checked
        // afterwards.
        var photo = ChatAppearanceManager.Store.PhotoPath(again.ChatAppearanceUserId, ChatAppearanceManager.Current.Photo)!;
        // Passing null returns the wallpaper to default, which must remove the brush and the
        // stored photo.
        await again.SetChatWallpaperAsync(null);
        Assert.IsNotType<ImageBrush>(messages.Background);
        Assert.False(File.Exists(photo));
    }

    [AvaloniaFact]
    public async Task Shipped_notification_sound_can_be_chosen_and_is_saved()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Noa");

        await Run(shell.SelectNotificationSoundCommand, shell.NotificationSoundItems.Single(s => s.FileName == "小黄鸭.mp3"));
        // A new ClientSettingsStore loads from disk, so the choice must have been written, not
        // just held in memory.
        await Until(() => new ClientSettingsStore().Load().NotificationSoundFileName == "小黄鸭.mp3", "sound choice saved");
    }

    [AvaloniaFact]
    public async Task Clearing_the_cache_counts_and_deletes_the_cached_images()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Cai");
        // CreateDirectory returns the existing directory if present, giving a place for a fake
        // cached image.
        var image = Path.Combine(Directory.CreateDirectory(MediaDiskCache.CacheDirectory).FullName, "cached.png");
        // 2048 zero bytes make the file 2 KB, the size the usage text must end with.
        await File.WriteAllBytesAsync(image, new byte[2048]);

        await Run(shell.CalculateStorageUsageCommand);
        await Until(() => shell.StorageResourceText.EndsWith("2 KB"), "cached image counted");
        // Clearing only opens the confirm dialog; the confirm command performs the deletion.
        await Run(shell.ClearStorageCacheCommand);
        await Run(shell.ConfirmDialogConfirmCommand);
        await Until(() => !File.Exists(image), "cached image deleted");
    }
}
