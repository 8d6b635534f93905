using Avalonia.Headless.XUnit;
using static QuadaLio.Tests.JobWorld;

namespace QuadaLio.Tests;

/// <summary>Channel jobs (74-76) through the shell's channel page.</summary>
[Collection("Jobs")]
public class JobChannelTests
{
    [AvaloniaFact]
    public async Task Created_channel_is_listed_and_takes_a_post()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Pia");
        await Until(() => shell.ChannelsEnabled, "channels enabled by the server's features");

        await Run(shell.OpenCreateChannelCommand);
        shell.Channels.FormName = "News";
        await Run(shell.Channels.SaveDialogCommand);
        await Until(() => shell.Channels.Selected?.Name == "News", "new channel selected");
        await Until(() => shell.Conversations.Any(c => c.ChatType == 3 && c.TargetId == shell.Channels.Selected!.Id), "channel in the conversation list");

        shell.Channels.Draft = "first post";
        await Run(shell.Channels.PublishCommand);
        await Until(() => shell.Channels.Posts.Any(p => p.Text == "first post"), "post shown in the channel");
    }
}
