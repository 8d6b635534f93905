using Avalonia.Headless.XUnit;
using QuadaLio.Infrastructure.Wallet;
using static QuadaLio.Tests.JobWorld;

namespace QuadaLio.Tests;

/// <summary>Wallet jobs and pretty numbers through the shell.</summary>
[Collection("Jobs")]
public class JobWalletTests
{
    [AvaloniaFact]
    public async Task Wallet_overview_and_bills_show_a_paid_recharge()
    {
        await using var world = await StartAsync();
        // The mobile is kept so the same account can sign in again as a second device, giving
        // FundAsync the LoginSession it needs.
        var mobile = NewMobile();
        var shell = await world.NewUserAsync("Kim", mobile);
        // RegisterAsync and SecondDeviceAsync share the default password secret123, so this
        // sign-in reaches the account the shell registered.
        await world.FundAsync(await world.SecondDeviceAsync(mobile), "100.00");

        // Refreshed after funding so the shown balance includes the paid recharge.
        await Run(shell.RefreshWalletCommand);
        await Until(() => shell.WalletBalanceDisplayText.Contains("100.00"), "balance shown");
        await Run(shell.WalletShowBillsCommand);
        // A single paid recharge is expected to yield exactly one bill.
        await Until(() => shell.WalletBills.Count == 1, "one bill listed");
    }

    [AvaloniaFact]
    public async Task Wallet_bills_of_a_new_user_show_the_empty_text()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Ned");
        var shown = false;
        // The handler is attached before the command runs so no change is missed.
        shell.PropertyChanged += (_, e) =>
        {
            // Each loading start resets the flag, so only an empty-state change raised after
            // loading counts; one from before the load cannot satisfy the wait.
            if (e.PropertyName == nameof(shell.IsWalletBillsLoading) && shell.IsWalletBillsLoading) shown = false;
            if (e.PropertyName == nameof(shell.IsWalletBillEmptyVisible)) shown = shell.IsWalletBillEmptyVisible;
        };

        await Run(shell.WalletShowBillsCommand);
        await Until(() => shown, "暂无账单 raised once the bills have loaded");
    }

    [AvaloniaFact]
    public async Task Red_packet_from_a_friend_is_claimed_in_the_chat()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Lea");
        var peer = await world.PeerAsync();
        await AcceptFriendAsync(shell, peer);
        // The peer funds itself with 50.00, sets a pay password and sends a single-share 8.00
        // packet to the shell's user, all through the services.
        var wallet = new WalletService();
        await world.FundAsync(peer, "50.00");
        await wallet.SetPayPasswordAsync(peer, "123456", CancellationToken.None);
        await wallet.SendRedPacketAsync(peer, new RedPacketSendRequest
        {
            TargetId = shell.MyProfileUserId, TotalAmount = "8.00", TotalCount = 1, PayPassword = "123456",
            Greeting = "for you", ClientRequestId = Guid.NewGuid().ToString("N")
        }, CancellationToken.None);

        await Until(() => shell.Conversations.Any(c => c.TargetId == peer.UserId), "conversation with the packet listed");
        // The packet is looked for only among the selected conversation's Messages.
        shell.SelectedConversation = shell.Conversations.Single(c => c.TargetId == peer.UserId);
        await Until(() => shell.Messages.Any(m => m.IsRedPacketMessage), "red packet message shown");
        var packet = shell.Messages.Single(m => m.IsRedPacketMessage);
        shell.OpenRedPacketMessage(packet);
        await Run(shell.OpenRedPacketClaimCommand);
        // Opened again while the claim's animation runs: the new viewer can claim.
        Assert.True(shell.IsRedPacketClaiming);
        // This second open and claim happen while IsRedPacketClaiming is still true from the
        // first.
        shell.OpenRedPacketMessage(packet);
        await Run(shell.OpenRedPacketClaimCommand);

        await Run(shell.RefreshWalletCommand);
        // No funds were added to this user, so a balance showing 8.00 comes from the claim.
        await Until(() => shell.WalletBalanceDisplayText.Contains("8.00"), "claimed amount in the balance");
    }

    [AvaloniaFact]
    public async Task Red_packet_sent_from_the_chat_is_paid_and_posted_to_the_friend()
    {
        await using var world = await StartAsync();
        var mobile = NewMobile();
        var shell = await world.NewUserAsync("Mia", mobile);
        var peer = await world.PeerAsync();
        var me = await world.SecondDeviceAsync(mobile);
        await world.FundAsync(me, "50.00");
        // The same six digits are typed on the dialog's keypad below.
        await new WalletService().SetPayPasswordAsync(me, "246810", CancellationToken.None);
        await OpenFriendChatAsync(shell, peer);

        await Run(shell.OpenPersonalRedPacketDialogCommand);
        // The dialog shows the 50.00 recharged through the second-device session, which belongs to
        // the same account.
        await Until(() => shell.RedPacketBalanceText.Contains("50"), "balance shown in the red packet dialog");
        shell.RedPacketAmountText = "5.00";
        await Run(shell.RedPacketNextStepCommand);
        // No separate submit is run: the dialog is expected to close after the sixth digit.
        foreach (var digit in "246810")
            await Run(shell.RedPacketPayDigitCommand, digit.ToString());
        await Until(() => !shell.IsRedPacketDialogOpen, "dialog closes after paying", null);

        // Worked number: 50.00 funded minus the 5.00 packet leaves 45 in the store's Balance.
        lock (world.Server.Store.Gate)
            Assert.Equal(45m, world.Server.Store.Users[world.UserId(mobile)].Balance);
        // The friend's side is checked in its own history with the shell's user, fetched through
        // MessageService and polled with UntilAsync because it is not UI state.
        await UntilAsync(async () => (await new QuadaLio.Infrastructure.Messages.MessageService().GetHistoryAsync(peer, 1, shell.MyProfileUserId, "", 20, CancellationToken.None))
            .Messages.Any(m => m.MessageType == 8), "red packet message reaches the friend");
    }

    [AvaloniaFact]
    public async Task Pay_password_set_on_the_keypad_is_stored()
    {
        await using var world = await StartAsync();
        var mobile = NewMobile();
        var shell = await world.NewUserAsync("Nia", mobile);
        await Run(shell.RefreshWalletCommand);
        // The wallet must finish loading before the pay password dialog is opened.
        await Until(() => !shell.IsWalletLoading, "wallet loaded");

        await Run(shell.OpenWalletPayPasswordDialogCommand);
        foreach (var digit in "135790")
            await Run(shell.WalletPayPasswordDigitCommand, digit.ToString());
        // Six digits finish the first entry, and step text containing 2/2 marks the confirm step
        // before the same digits are typed again.
        await Until(() => shell.WalletPayPasswordStepText.Contains("2/2"), "confirm step");
        foreach (var digit in "135790")
            await Run(shell.WalletPayPasswordDigitCommand, digit.ToString());
        await Until(() => !shell.IsWalletPayPasswordDialogOpen, "dialog closes once set", null);

        // The password is checked against the store's own record of this user.
        lock (world.Server.Store.Gate)
            world.Server.Store.CheckPayPassword(world.Server.Store.Users[world.UserId(mobile)], "135790");
    }

    [AvaloniaFact]
    public async Task Bought_pretty_number_is_held_then_sold_in_the_shop_and_renewing_it_adds_a_month()
    {
        await using var world = await StartAsync();
        var mobile = NewMobile();
        var shell = await world.NewUserAsync("Rex", mobile);
        var me = await world.SecondDeviceAsync(mobile);
        await world.FundAsync(me, "50.00");
        await new WalletService().SetPayPasswordAsync(me, "246810", CancellationToken.None);

        await Run(shell.RefreshPrettyNumberCommand);
        await Until(() => shell.PrettyNumberShopItems.Any(i => i.NumberText == "888888"), "number in the shop");
        // The shop item itself is the command parameter, found by its NumberText.
        await Run(shell.OpenPrettyNumberBuyDialogCommand, shell.PrettyNumberShopItems.Single(i => i.NumberText == "888888"));
        await Run(shell.BuyPrettyNumberCommand);
        await Until(() => shell.IsPrettyNumberPayDialogOpen, "pay dialog open");
        // A second user queries the shop for the same number while the buyer's pay dialog is still
        // open; its Status must already differ from 1.
        var held = await new QuadaLio.Infrastructure.PrettyNumbers.PrettyNumberService().GetShopPageAsync(await world.PeerAsync(), 1, 30, null, "888888");
        Assert.NotEqual(1, held.Items.Single().Status);
        foreach (var digit in "246810")
            await Run(shell.PrettyNumberPayDigitCommand, digit.ToString());
        // After payment the shop item must be unbuyable and show the sold status text.
        await Until(() => shell.PrettyNumberShopItems.Any(i => i.NumberText == "888888" && !i.CanBuy && i.StatusText == "已售"), "marked sold in the shop");

        await Until(() => shell.PrettyNumberMineItems.Count == 1, "number among mine");
        await Run(shell.OpenPrettyNumberRenewDialogCommand, shell.PrettyNumberMineItems.Single());
        // A ¥10.00 duration must be offered; submitting it opens the same pay dialog that the
        // purchase used.
        Assert.Contains(shell.PrettyNumberRenewDurationOptions, o => o.PriceText == "¥10.00");
        await Run(shell.SelectPrettyNumberRenewDurationCommand, shell.PrettyNumberRenewDurationOptions.First(o => o.PriceText == "¥10.00"));
        await Run(shell.SubmitPrettyNumberRenewCommand);
        await Until(() => shell.IsPrettyNumberPayDialogOpen, "renewal pay dialog open");
        foreach (var digit in "246810")
            await Run(shell.PrettyNumberPayDigitCommand, digit.ToString());
        // 59 * 86400 seconds is 59 days, more than any single month, so an expiry beyond Now plus
        // that shows the renewed month was added to the bought one.
        await Until(() => { lock (world.Server.Store.Gate) return world.Server.Store.PrettyOwners[1].ExpiresAt > QuadaLio.Server.Store.Now() + 59 * 86400; }, "renewed month added to the bought one");
    }

    [AvaloniaFact]
    public async Task Lucky_group_red_packet_sent_from_the_chat_lists_both_members_claims()
    {
        await using var world = await StartAsync();
        var mobile = NewMobile();
        var shell = await world.NewUserAsync("Uma", mobile);
        // Two peers befriend the shell's user, and the second-device session of that same account
        // then creates the group with both of them.
        var (first, second) = (await world.PeerAsync(), await world.PeerAsync());
        await AcceptFriendAsync(shell, first);
        await AcceptFriendAsync(shell, second);
        var me = await world.SecondDeviceAsync(mobile);
        var wallet = new WalletService();
        await world.FundAsync(me, "20.00");
        await wallet.SetPayPasswordAsync(me, "246810", CancellationToken.None);
        var group = await new QuadaLio.Infrastructure.Groups.GroupService().CreateAsync(me, "Pals", [first.UserId, second.UserId], CancellationToken.None);
        // The shell sees the group only through its conversation list, which is polled.
        await Until(() => shell.Conversations.Any(c => c.TargetId == group.Id), "group listed");
        shell.SelectedConversation = shell.Conversations.Single(c => c.TargetId == group.Id);

        await Run(shell.OpenPersonalRedPacketDialogCommand);
        // Worked number: a lucky packet of 6.00 over 2 shares, paid from the 20.00 recharged
        // above.
        await Run(shell.SelectRedPacketTypeCommand, "lucky");
        shell.RedPacketAmountText = "6.00";
        shell.RedPacketCountText = "2";
        await Run(shell.RedPacketNextStepCommand);
        foreach (var digit in "246810")
            await Run(shell.RedPacketPayDigitCommand, digit.ToString());
        await Until(() => !shell.IsRedPacketDialogOpen, "group packet paid");
        string packetId;
        // The id is read from the store so both peers can claim through the services; two claims
        // on two shares leave none.
        lock (world.Server.Store.Gate) packetId = world.Server.Store.RedPackets.Values.Single(p => p.Scene == 2 && p.Type == 2 && p.Count == 2).Id.ToString();
        await wallet.ClaimRedPacketAsync(first, packetId, CancellationToken.None);
        await wallet.ClaimRedPacketAsync(second, packetId, CancellationToken.None);

        await Until(() => shell.Messages.Any(m => m.IsRedPacketMessage), "packet shown in the group");
        shell.OpenRedPacketMessage(shell.Messages.Single(m => m.IsRedPacketMessage));
        // With both shares claimed, the cover's button text is expected to change before the claim
        // list is opened.
        await Until(() => shell.RedPacketCoverOpenButtonText == "看", "cover of a packet claimed out");
        await Run(shell.OpenRedPacketClaimCommand);
        // Both id lists are sorted before comparing, so claim order does not matter and each peer
        // must appear exactly once.
        await Until(() => shell.RedPacketClaimItems.Select(i => i.UserId).Order().SequenceEqual(new[] { first.UserId, second.UserId }.Order()), "both members' claims listed");
    }
}
