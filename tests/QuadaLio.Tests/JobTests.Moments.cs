/*
 * Drives the moments features end to end through a signed-in shell view model against the test
 * server that JobWorld starts. Each test sets up a user and a peer who are friends, acts through
 * shell commands, and checks the effect twice: in the shell's observable collections, and through
 * a separate MomentService call made as the peer or as a second device. The shell finishes its
 * work asynchronously, so every check after a command polls with Until or UntilAsync instead of
 * asserting at once. All classes here join the "Jobs" collection, so xUnit never runs them in
 * parallel with each other.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using QuadaLio.Infrastructure.Moments;
using QuadaLio.Views;
using static QuadaLio.Tests.JobWorld;

namespace QuadaLio.Tests;

/// <summary>Moments jobs through the shell.</summary>
[Collection("Jobs")]
public class JobMomentTests
{
    [AvaloniaFact]
    public async Task Posted_moment_shows_in_my_feed_my_section_and_a_friends_feed()
    {
        // The world is disposed asynchronously when the test ends, even on failure, so each test
        // works against its own freshly started instance.
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Ivy");
        var peer = await world.PeerAsync();
        await AcceptFriendAsync(shell, peer);

        await Run(shell.OpenMomentComposerCommand);
        shell.MomentComposerText = "first moment";
        var picture = Path.Combine(world.DataFolder, "moment.png");
        // An 8×8 RGBA PNG is written to the world's data folder so the moment carries one real
        // image file; the using block disposes the image before the file is attached.
        using (var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(8, 8))
            await SixLabors.ImageSharp.ImageExtensions.SaveAsPngAsync(image, picture);
        await shell.AddMomentImageFilesAsync([picture]);
        await Run(shell.PublishMomentCommand);
        await Until(() => shell.MomentItems.Any(m => m.Text == "first moment"), "moment in my feed", null);
        // The same text is checked again after switching to the "mine" section, so the moment must
        // show both in the feed and in the user's own list.
        await Run(shell.SelectMomentsSectionCommand, "mine");
        await Until(() => shell.MomentItems.Any(m => m.Text == "first moment"), "moment in my own section", null);

        // Reads the peer's feed straight from the server, bypassing the shell, so the final
        // assertion proves the post was stored and is visible to a friend.
        var feed = await new MomentService().GetFeedAsync(peer, null, 20, CancellationToken.None);
        // Images of count 1 ties back to the single PNG attached above.
        Assert.Contains(feed.List, m => m.Text == "first moment" && m.UserId == shell.MyProfileUserId && m.Images is { Count: 1 });
    }

    [AvaloniaFact]
    public async Task Liking_a_friends_moment_in_the_feed_reaches_the_server()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Jon");
        var peer = await world.PeerAsync();
        await AcceptFriendAsync(shell, peer);
        var moments = new MomentService();
        // Twenty filler moments are posted before the one under test, so the feed holds 21 and the
        // earliest, "older 1", is only expected to appear after the scroll-triggered next page.
        for (var i = 1; i <= 20; i++)
            await moments.CreateAsync(peer, new CreateMomentRequest { Text = $"older {i}", Visibility = MomentVisibilityTypes.Public }, CancellationToken.None);
        await moments.CreateAsync(peer, new CreateMomentRequest { Text = "peer moment", Visibility = MomentVisibilityTypes.Public }, CancellationToken.None);
        // A real window is shown because paging here is driven by the visual ScrollViewer, which
        // needs layout; the fixed size gives the list a finite viewport.
        var window = new Window { Width = 1000, Height = 800, Content = new ShellView { DataContext = shell } };
        window.Show();
        // Selecting the moments menu item puts MomentsView into the visual tree, which the
        // ScrollViewer lookup below depends on.
        shell.SelectedMenuItem = shell.MenuItems.Single(m => m.Id == "moments");

        await Run(shell.RefreshMomentsCommand);
        await Until(() => shell.MomentItems.Any(m => m.Text == "peer moment"), "friend's moment in the feed");
        // Scrolling the feed to its end loads the next page.
        var feed = window.GetVisualDescendants().OfType<MomentsView>().Single()
            .FindControl<ListBox>("MomentFeedListBox")!.GetVisualDescendants().OfType<ScrollViewer>().First();
        // Scrolling only means something once the content is taller than the viewport and the
        // first load has finished; moving the offset earlier would not trigger a next-page load.
        await Until(() => feed.Extent.Height > feed.Viewport.Height && !shell.IsMomentsLoading, "feed laid out");
        // An offset equal to the full extent height moves the view to the bottom of the list.
        feed.Offset = new Vector(0, feed.Extent.Height);
        await Until(() => shell.MomentItems.Any(m => m.Text == "older 1"), "next page loaded by scrolling");
        // The item is looked up after the second page arrives, so the like targets the instance
        // now in MomentItems.
        var item = shell.MomentItems.Single(m => m.Text == "peer moment");
        await Run(shell.ToggleMomentLikeCommand, item);
        await Until(() => item.IsLiked && item.LikeCount == 1, "liked in the view");

        // The stored count is polled separately from the view state, so an optimistic update in
        // the view alone cannot pass the test.
        await UntilAsync(async () => (await moments.GetFeedAsync(peer, null, 20, CancellationToken.None)).List.Single(m => m.Text == "peer moment").LikeCount == 1,
            "like stored on the server");
    }

    [AvaloniaFact]
    public async Task Comment_on_a_friends_moment_shows_in_its_detail_and_on_the_server_until_deleted()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Bea");
        var peer = await world.PeerAsync();
        await AcceptFriendAsync(shell, peer);
        var moments = new MomentService();
        await moments.CreateAsync(peer, new CreateMomentRequest { Text = "peer news", Visibility = MomentVisibilityTypes.Public }, CancellationToken.None);
        await Run(shell.RefreshMomentsCommand);
        await Until(() => shell.MomentItems.Any(m => m.Text == "peer news"), "friend's moment in the feed");

        // Opening the detail makes this moment the target of the comment and delete commands that
        // follow.
        await Run(shell.OpenMomentDetailCommand, shell.MomentItems.Single(m => m.Text == "peer news"));
        shell.MomentCommentText = "congrats";
        await Run(shell.SubmitMomentCommentCommand);
        await Until(() => shell.SelectedMomentComments.Any(c => c.Content == "congrats"), "comment in the detail");
        // The count is read once, not polled: the comment appearing in the detail is taken to mean
        // the server already stores it.
        var feed = await moments.GetFeedAsync(peer, null, 20, CancellationToken.None);
        Assert.Equal(1, feed.List.Single(m => m.Text == "peer news").CommentCount);

        // Deleting the user's own comment is expected to take the server-side count back to 0.
        await Run(shell.DeleteMomentCommentCommand, shell.SelectedMomentComments.Single(c => c.Content == "congrats"));
        await Until(() => shell.SelectedMomentComments.Count == 0, "own comment deleted from the detail");
        feed = await moments.GetFeedAsync(peer, null, 20, CancellationToken.None);
        Assert.Equal(0, feed.List.Single(m => m.Text == "peer news").CommentCount);
    }

    [AvaloniaFact]
    public async Task Friends_like_arrives_as_a_notification_that_opens_the_moment()
    {
        await using var world = await StartAsync();
        // The mobile number is kept so SecondDeviceAsync can sign the same account in on another
        // session.
        var mobile = NewMobile();
        var shell = await world.NewUserAsync("Ada", mobile);
        var peer = await world.PeerAsync();
        await AcceptFriendAsync(shell, peer);
        var moments = new MomentService();
        // The moment is posted from a second session of the same account, so it belongs to the
        // user while the shell plays no part in creating it.
        var id = await moments.CreateAsync(await world.SecondDeviceAsync(mobile), new CreateMomentRequest { Text = "my news", Visibility = MomentVisibilityTypes.Public }, CancellationToken.None);
        await Run(shell.RefreshMomentsCommand);

        // The peer's like is what should reach the shell as a realtime notification and raise the
        // unread banner.
        await moments.LikeAsync(peer, id, CancellationToken.None);
        await Until(() => shell.HasMomentUnreadBanner, "unread banner raised by the realtime notification");
        await Run(shell.OpenMomentNotificationsCommand);
        // 1 is the interaction type this test expects for the peer's like.
        await Until(() => shell.MomentNotifications.Any(n => n.FromUserId == peer.UserId && n.InteractionType == 1), "like listed");
        // Single holds because the like is the only interaction made on the moment.
        await Run(shell.OpenMomentNotificationMomentCommand, shell.MomentNotifications.Single());
        await Until(() => shell.SelectedMoment?.Text == "my news", "the liked moment opened");
        var me = await world.SecondDeviceAsync(mobile);
        // A second-device session reads the unread count from the server, proving that opening the
        // notifications marked them read there and not only in the view.
        await UntilAsync(async () => await moments.GetNotificationUnreadCountAsync(me, CancellationToken.None) == 0, "notifications marked read on the server");
    }
}
