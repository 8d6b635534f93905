using Avalonia.Headless.XUnit;
using static QuadaLio.Tests.JobWorld;

namespace QuadaLio.Tests;

/// <summary>Channel jobs through the shell's channel page.</summary>
[Collection("Jobs")]
public class JobChannelTests
{
    [AvaloniaFact]
    public async Task Created_channel_is_listed_and_takes_a_post()
    {
        // Disposing the world disposes each host's shell, stops this test's server and deletes its
        // data folder.
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Pia");
        // Polled, not asserted, because the flag is set some time after the shell opens.
        await Until(() => shell.ChannelsEnabled, "channels enabled by the server's features");

        await Run(shell.OpenCreateChannelCommand);
        shell.Channels.FormName = "News";
        await Run(shell.Channels.SaveDialogCommand);
        // The conversation check that follows reads the selected channel's Id, so it must wait for
        // the new channel to be selected first.
        await Until(() => shell.Channels.Selected?.Name == "News", "new channel selected");
        await Until(() => shell.Conversations.Any(c => c.ChatType == 3 && c.TargetId == shell.Channels.Selected!.Id), "channel in the conversation list");

        shell.Channels.Draft = "first post";
        await Run(shell.Channels.PublishCommand);
        await Until(() => shell.Channels.Posts.Any(p => p.Text == "first post"), "post shown in the channel");

        // The list shows its bottom (the view calls this as it scrolls or its posts change): the
        // channel is read up to the post on the server.
        await Until(() => { shell.Channels.ReadVisibleBottom(); lock (world.Server.Store.Gate) return world.Server.Store.Channels.Values.Single().Subs.Values.Single().ReadPostSeq == 1; }, "read state on the server");

        // Leaving the channel while a post is in flight leaves the composer usable on return.
        shell.Channels.Draft = "second post";
        await Run(shell.Channels.PublishCommand);
        // Run returns as soon as Execute is called, not when the publish completes, so the second
        // post is still in flight here.
        Assert.True(shell.Channels.Sending);
        var channel = shell.Channels.Selected;
        // Clearing and restoring the selection mid-send is the case under test; the third post
        // must still appear once the channel is selected again.
        shell.Channels.Selected = null;
        shell.Channels.Selected = channel;
        shell.Channels.Draft = "third post";
        await Run(shell.Channels.PublishCommand);
        await Until(() => shell.Channels.Posts.Any(p => p.Text == "third post"), "post sent after coming back to the channel");
    }

    [AvaloniaFact]
    public async Task Quoted_post_shows_the_quote_in_its_bubble()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Quin");
        await Until(() => shell.ChannelsEnabled, "channels enabled by the server's features");
        await Run(shell.OpenCreateChannelCommand);
        shell.Channels.FormName = "Quotes";
        await Run(shell.Channels.SaveDialogCommand);
        await Until(() => shell.Channels.CanPublish, "own channel open");
        shell.Channels.Draft = "original";
        await Run(shell.Channels.PublishCommand);
        await Until(() => shell.Channels.Posts.Any(p => p.Text == "original"), "post shown");

        shell.Channels.StartQuote(shell.Channels.Posts.Single(p => p.Text == "original"));
        Assert.True(shell.Channels.IsQuoteVisible);
        shell.Channels.Draft = "reply";
        await Run(shell.Channels.PublishCommand);
        // The reply counts only once its bubble carries the quoted post's text as QuotePreview.
        await Until(() => shell.Channels.Posts.Any(p => p.Post.MsgType == 15 && p.Bubble.QuotePreview == "original"), "reply shows the quoted post");
    }

    [AvaloniaFact]
    public async Task Owner_lists_members_and_makes_a_subscriber_admin()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Ola");
        // The peer has no host and acts through the services; it must be a friend before the
        // invite dialog offers it.
        var peer = await world.PeerAsync();
        await AcceptFriendAsync(shell, peer);
        await Until(() => shell.ChannelsEnabled, "channels enabled by the server's features");
        await Run(shell.OpenCreateChannelCommand);
        shell.Channels.FormName = "Staff";
        await Run(shell.Channels.SaveDialogCommand);
        await Until(() => shell.Channels.CanInvite, "own channel open");

        await Run(shell.Channels.OpenInviteCommand);
        await Until(() => shell.Channels.InviteChoices.Any(c => c.Id == peer.UserId), "friend offered");
        // Selecting the choice and saving the dialog sends the invite, after which the members
        // list holds the owner plus this one subscriber.
        shell.Channels.InviteChoices.Single(c => c.Id == peer.UserId).Selected = true;
        await Run(shell.Channels.SaveDialogCommand);
        await Run(shell.Channels.OpenMembersCommand);
        await Until(() => shell.Channels.ManagementRows.Count == 2, "owner and subscriber listed");

        await Run(shell.Channels.ManagementRows.Single(r => r.Member.UserId == peer.UserId).EditCommand);
        shell.Channels.MemberRights[0].Enabled = true;
        await Run(shell.Channels.SaveDialogCommand);
        await Until(() => shell.Channels.ManagementRows.Any(r => r.Member.UserId == peer.UserId && r.Summary.StartsWith("管理员")), "subscriber listed as admin");
        // The peer's stored Role and Permissions are compared as one tuple, keyed by the peer's
        // numeric id.
        lock (world.Server.Store.Gate)
            Assert.Equal((2, 1), world.Server.Store.Channels.Values.Single().Subs[long.Parse(peer.UserId)] is var sub ? (sub.Role, sub.Permissions) : default);

        // Dissolving: the dialog form (bound to !DialogBusy) is told it is no longer busy.
        var busy = new List<bool>();
        // Every DialogBusy change is recorded in order; only the last one matters once the channel
        // is gone.
        shell.Channels.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(shell.Channels.DialogBusy)) busy.Add(shell.Channels.DialogBusy); };
        await Run(shell.Channels.OpenDissolveCommand);
        await Run(shell.Channels.SaveDialogCommand);
        await Until(() => shell.Channels.Selected is null && shell.Channels.Channels.Count == 0, "channel dissolved");
        // The last recorded change must leave DialogBusy false.
        Assert.False(busy.Last());
    }
}

/// <summary>The AI assistant conversation through the shell's composer.</summary>
[Collection("Jobs")]
public class JobAIAssistantTests
{
    [AvaloniaFact]
    public async Task Question_to_the_assistant_gets_an_answer_in_its_chat()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Zed");
        await Until(() => shell.IsAIAssistantFeatureEnabled, "assistant enabled");

        await Run(shell.OpenAIAssistantConversationCommand);
        // Web search is switched on only once it is offered; the answer is then expected to carry
        // search sources.
        await Until(() => shell.IsAIAssistantSuggestionsVisible && shell.IsAIAssistantWebSearchAvailable, "suggestions and web search offered");
        shell.IsAIAssistantWebSearchEnabled = true;
        shell.ComposerText = "what is two plus two";
        // The hosts' last toasts become the failure message if the send reports false.
        Assert.True(await shell.SendTextMessageAsync(), world.Toasts);
        // The answer is a message not marked IsMine that contains the question and has at least
        // one search source, and generation must have stopped.
        await Until(() => shell.Messages.Any(m => !m.IsMine && m.Content.Contains("what is two plus two") && m.AIAssistantSearchSourceCount > 0) && !shell.IsAIAssistantGenerating,
            "answer with its sources shown and generation finished");
    }
}
