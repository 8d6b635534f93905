/*
 * Drives the chat screen through the shell view model against the in-process test server, covering
 * where a chat opens, read ticks on messages loaded later, video previews and the user's own
 * sticker and dice. ChatWithPostsAsync builds each scene by writing posts straight into the server
 * store under its gate, then waits for the unread count to reach the shell before opening the
 * chat. Tests differ in how many posts they make, which type, and whether the user's own read
 * message comes first.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Platform;
using QuadaLio.Server;
using QuadaLio.ViewModels;
using static QuadaLio.Tests.JobWorld;

namespace QuadaLio.Tests;

/// <summary>Opening at the first unread, read ticks on older pages and around a quoted one, video, own sticker and dice.</summary>
[Collection("Jobs")]
public class JobChatMediaTests
{
    /// <summary>A friend posts these to the user (after one read message of the user's own when asked); the user then opens the chat.</summary>
    private static async Task<(ShellViewModel Shell, List<Message> Posted)> ChatWithPostsAsync(
        JobWorld world, int count, int type, Func<int, object> content, Action<ShellViewModel>? beforeOpening = null, bool mineFirst = false)
    {
        var shell = await world.NewUserAsync("Ina");
        var peer = await world.PeerAsync();
        await AcceptFriendAsync(shell, peer);
        var posted = new List<Message>();
        // Every write to the server store here happens under its Gate, the same lock the tests
        // take when they read the store.
        lock (world.Server.Store.Gate)
        {
            var store = world.Server.Store;
            // The store keys users by number, while the view models carry ids as text, so both ids
            // are parsed.
            User me = store.Users[long.Parse(shell.MyProfileUserId)], other = store.Users[long.Parse(peer.UserId)];
            // When mineFirst is set, posted[0] is the user's own message, so it is older than
            // every post from the friend.
            if (mineFirst) posted.Add(store.Post(me, 1, peer.UserId, 1, Store.Json(new { text = "mine" })));
            for (var i = 0; i < count; i++) posted.Add(store.Post(other, 1, shell.MyProfileUserId, type, Store.Json(content(i))));
            // The friend marks the user's message read at its sequence number, which is the tick
            // the older-page tests look for; the friend's own posts stay unread, so the unread
            // count still equals count.
            if (mineFirst) store.MarkRead(other, posted[0].Conv, posted[0].Seq, []);
        }
        // Opening the chat before the unread count arrives would race the list refresh.
        await Until(() => shell.Conversations.Any(c => c.TargetId == peer.UserId && c.UnreadCount == count), "posts listed as unread");
        // The hook runs before loading, so a handler can catch events raised while the chat opens.
        beforeOpening?.Invoke(shell);
        await shell.LoadConversationAsync(shell.Conversations.Single(c => c.TargetId == peer.UserId));
        // The wait stops at 50 messages: with 55 posts it passes once 50 are shown rather than
        // waiting for all 55.
        await Until(() => shell.Messages.Count >= Math.Min(count, 50) && !shell.IsMessageLoading, "chat loaded");
        return (shell, posted);
    }

    [AvaloniaFact]
    public async Task Chat_with_unread_messages_opens_at_the_first_unread_one()
    {
        await using var world = await StartAsync();
        var targets = new List<string>();
        var (_, posted) = await ChatWithPostsAsync(world, 3, 1, i => new { text = "hi " + i },
            shell => shell.ScrollMessageIntoViewRequested += (_, e) => targets.Add(e.MessageId));
        await Until(() => targets.Contains(posted[0].Id.ToString()), "opened at the first unread");
    }

    [AvaloniaFact]
    public async Task My_message_on_an_older_page_shows_that_the_friend_read_it()
    {
        await using var world = await StartAsync();
        var (shell, _) = await ChatWithPostsAsync(world, 55, 1, i => new { text = "news " + i }, mineFirst: true);

        // With 55 friend posts after it, the user's message is not in the first load, so an older
        // page must bring at least one message.
        Assert.True(await shell.LoadOlderMessagesAsync() > 0, world.Toasts);
        Assert.True(shell.Messages.Single(m => m.Content == "mine").IsDeliveryRead);
    }

    [AvaloniaFact]
    public async Task Jump_to_a_quoted_older_message_shows_that_the_friend_read_it()
    {
        await using var world = await StartAsync();
        var (shell, posted) = await ChatWithPostsAsync(world, 55, 1, i => new { text = "news " + i }, mineFirst: true);
        lock (world.Server.Store.Gate)
            world.Server.Store.Post(world.Server.Store.Users[posted[1].From], 1, shell.MyProfileUserId, 15, Store.Json(new
            {
                text = "about that", quote_message_id = posted[0].Id.ToString(), quote_snapshot = new { message_type = 1, content = "mine" }
            }));
        await Until(() => shell.Messages.Any(m => m.MessageType == 15), "reply shown");

        // Opening the quote has to fetch the older page that holds the quoted message.
        await Run(shell.OpenQuotedMessageCommand, shell.Messages.Single(m => m.MessageType == 15));
        await Until(() => shell.Messages.Any(m => m.Content == "mine"), "quoted message loaded");
        Assert.True(shell.Messages.Single(m => m.Content == "mine").IsDeliveryRead);
    }

    [AvaloniaFact]
    public async Task Video_from_a_friend_shows_its_thumbnail()
    {
        await using var world = await StartAsync();
        // A single type-5 post whose content holds a video url, a thumbnail and size fields.
        var (shell, _) = await ChatWithPostsAsync(world, 1, 5, _ => new { url = "/static/videos/v.mp4", thumb = "/static/images/v.jpg", duration = 3, size = 9 });
        // The preview must come from the thumb field, not the video url.
        Assert.EndsWith("v.jpg", shell.Messages.Single(m => m.MessageType == 5).PreviewImageUrl);
    }

    [AvaloniaFact]
    public async Task Own_sticker_and_dice_reach_the_friend_as_something_to_draw()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Sid");
        var peer = await world.PeerAsync();
        await OpenFriendChatAsync(shell, peer);
        // The user's own expression section has to be selected before a local image can be
        // uploaded into it.
        await Run(shell.SelectExpressionSectionCommand, "mine");
        var png = Path.Combine(world.DataFolder, "smile.png");
        // The embedded bytes are written to a .png file in the data folder, which is the file the
        // upload reads.
        await File.WriteAllBytesAsync(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
        await shell.UploadLocalExpressionAsync(png);

        await Run(shell.UseExpressionItemCommand, shell.MyExpressionItems.Single(i => i.Kind == ComposerExpressionKind.UserSticker));
        await Run(shell.UseExpressionItemCommand, shell.MyExpressionItems.Single(i => i.Kind == ComposerExpressionKind.Dice));

        // The peer reads its history through a separate message service, so the check covers what
        // the server stored, not what the sender's view shows.
        await UntilAsync(async () => (await new Infrastructure.Messages.MessageService().GetHistoryAsync(peer, 1, shell.MyProfileUserId, "", 20, CancellationToken.None))
            .Messages.Any(m => m.MessageType == 11 && m.RawContent.Contains("user_sticker_id") && m.RawContent.Contains(".png")), "sticker the peer can draw");
        await Until(() => shell.Messages.Any(m => m.MessageType == 13 && !m.IsDeliverySending), "dice sent");
        // The dice preview has to point at an asset that AssetLoader can find in the application.
        Assert.True(AssetLoader.Exists(new Uri(shell.Messages.Single(m => m.MessageType == 13).MediaPreviewUrl)));
    }
}
