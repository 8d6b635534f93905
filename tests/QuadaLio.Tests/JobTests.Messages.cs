/*
 * Checks how message kinds look and behave in the shell: an emoji and a link drawn in one bubble,
 * reporting a message received over a real TCP connection, and a friend's card that opens that
 * friend's profile. The bubble test builds the shared message body template from the app's chat
 * templates by hand and inspects its logical tree.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Views;
using static QuadaLio.Tests.JobWorld;

namespace QuadaLio.Tests;

/// <summary>Emoji and links in a bubble, report and personal card through the shell.</summary>
[Collection("Jobs")]
public class JobMessageKindTests
{
    [AvaloniaFact]
    public async Task Emoji_from_the_panel_and_a_link_draw_as_glyph_and_link_in_the_bubble()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Emi");
        await OpenFriendChatAsync(shell, await world.PeerAsync());
        await Run(shell.ToggleExpressionPanelCommand);
        await Until(() => shell.BuiltInEmojiItems.Count > 0, "emoji offered");
        // The text ends with a space, and the chosen emoji is added to it before sending.
        shell.ComposerText = "see https://example.com ";
        await Run(shell.UseExpressionItemCommand, shell.BuiltInEmojiItems[0]);
        // The send result is asserted, with the toasts given as the failure message.
        Assert.True(await shell.SendTextMessageAsync(), world.Toasts);
        await Until(() => shell.Messages.Any(m => m.IsMine && m.Content.StartsWith("see ")), "sent bubble shown");

        var sent = shell.Messages.Single(m => m.IsMine && m.Content.StartsWith("see "));
        // The body is built from the app's template selector, the same one the chat uses for
        // bubbles.
        var body = ((IDataTemplate)new ChatMessageTemplates()["SharedChatMessageBodyTemplateSelector"]!).Build(sent)!;
        // DataContext is set on the built body so its bindings pick up the message.
        body.DataContext = sent;
        // Exactly one visible emoji view must draw the bubble.
        Assert.Single(body.GetLogicalDescendants().OfType<EmojiTextView>(), v => v.IsVisible);
        // The plain text block holding the same content must be hidden, so the text is not drawn
        // twice.
        Assert.False(body.GetLogicalDescendants().OfType<SelectableTextBlock>().Single(t => t.Text == sent.Content).IsVisible);
    }

    [AvaloniaFact]
    public async Task Message_from_a_friend_is_reported()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Rex");
        var peer = await world.PeerAsync();
        await OpenFriendChatAsync(shell, peer);
        var tcp = new TcpMessageClient();
        await tcp.StartAsync(peer);
        try
        {
            // The friend sends a text message over its own connection, so it arrives as someone
            // else's message.
            await tcp.SendMessageAsync(peer, 1, shell.MyProfileUserId, 1, "buy now");
            await Until(() => shell.Messages.Any(m => !m.IsMine && m.Content == "buy now"), "peer's message shown");
        }
        finally
        {
            await tcp.StopAsync();
        }

        // The report goes through the shell, and success shows up as a toast.
        shell.ReportMessage(shell.Messages.Single(m => m.Content == "buy now"));
        await Until(() => world.Toasts.Contains("举报已提交"), "report accepted");
    }

    [AvaloniaFact]
    public async Task Friends_card_sent_in_the_chat_opens_that_friends_profile()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Cory");
        var peer = await world.PeerAsync();
        await OpenFriendChatAsync(shell, peer);

        await Run(shell.OpenCardShareDialogCommand);
        await Until(() => shell.CardShareFriendItems.Any(i => i.Id == peer.UserId), "friend offered as a card");
        // The friend's own card is sent into the chat with that friend.
        await Run(shell.SendSelectedCardShareCommand, shell.CardShareFriendItems.Single(i => i.Id == peer.UserId));
        await Until(() => shell.Messages.Any(m => m.IsCardMessage && m.CardUserId == peer.UserId && !m.IsDeliverySending), "card shown");

        // The first card that has finished sending is opened.
        await Run(shell.OpenPersonalCardProfileCommand, shell.Messages.First(m => m.IsCardMessage && !m.IsDeliverySending));
        // The profile must finish loading and belong to the friend on the card.
        await Until(() => shell.IsMemberProfileDialogVisible && !shell.IsMemberProfileLoading && shell.MemberProfileUserId == peer.UserId, "card's profile open");
    }
}
