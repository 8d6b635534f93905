using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using QuadaLio.Infrastructure.Wallet;
using QuadaLio.Views;
using static QuadaLio.Tests.JobWorld;

namespace QuadaLio.Tests;

/// <summary>Wallet jobs (63, 65, 67, 70) through the shell's own commands and views.</summary>
[Collection("Jobs")]
public class JobWalletOrderTests
{
    private static async Task TypePayPasswordAsync(System.Windows.Input.ICommand digit, string password)
    {
        foreach (var d in password)
            await Run(digit, d.ToString());
    }

    [AvaloniaFact]
    public async Task Recharge_stays_unpaid_until_the_channel_pays_then_reads_as_success()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Gil");
        var service = new WalletService();

        var order = await service.CreateRechargeOrderAsync(shell.WalletDrawerSession, "20.00", "manual", "r-" + Guid.NewGuid().ToString("N"));
        Assert.NotEqual("success", WalletOrderStatus.ResolveRecharge(order).Code);
        Assert.False(string.IsNullOrWhiteSpace(order.PaymentUrl));

        world.Server.Store.MarkRechargePaid(long.Parse(order.Id));
        var paid = (await service.GetRechargeOrdersAsync(shell.WalletDrawerSession, 1, 20)).Items.Single(o => o.Id == order.Id);
        Assert.Equal("success", WalletOrderStatus.ResolveRecharge(paid).Code);
        Assert.Equal(2, (await service.GetBillsPageAsync(shell.WalletDrawerSession, 1, 20)).Items.Single().ChangeType);
    }

    [AvaloniaFact]
    public async Task Transfer_sent_from_the_chat_with_the_set_pay_password_reaches_the_friend()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Hal");
        var peer = await world.PeerAsync();
        await AcceptFriendAsync(shell, peer);
        var service = new WalletService();
        var order = await service.CreateRechargeOrderAsync(shell.WalletDrawerSession, "50.00", "manual", "r-" + Guid.NewGuid().ToString("N"));
        world.Server.Store.MarkRechargePaid(long.Parse(order.Id));

        await Run(shell.OpenWalletPayPasswordDialogCommand);
        await TypePayPasswordAsync(shell.WalletPayPasswordDigitCommand, "135790");
        await Until(() => shell.WalletPayPasswordStepText.Contains("2/"), "confirm step");
        await TypePayPasswordAsync(shell.WalletPayPasswordDigitCommand, "135790");
        await Until(() => !shell.IsWalletPayPasswordDialogOpen, "pay password set");

        await Run(shell.RefreshContactsCommand);
        await Until(() => shell.ContactFriends.Any(f => f.FriendId == peer.UserId), "peer in the friend list");
        shell.SelectedContactFriend = shell.ContactFriends.Single(f => f.FriendId == peer.UserId);
        await Run(shell.StartContactFriendChatCommand);
        await Until(() => shell.SelectedConversation?.TargetId == peer.UserId, "chat with the peer open");
        await Run(shell.OpenPersonalTransferDialogCommand);
        shell.TransferAmountText = "12.5";
        await Run(shell.TransferNextStepCommand);
        await TypePayPasswordAsync(shell.TransferPayDigitCommand, "135790");
        await Until(() => !shell.IsTransferDialogOpen, "transfer sent");

        Assert.Equal("12.50", (await service.GetOverviewAsync(peer)).Balance);
    }

    [AvaloniaFact]
    public async Task Bank_card_account_form_offers_the_servers_banks()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Ida");
        var window = new Window { Content = new ShellView { DataContext = shell } };
        window.Show();
        var drawer = window.GetVisualDescendants().OfType<WalletDrawerView>().Single();

        await Run(shell.WalletWithdrawCommand);
        await Until(() => drawer.FindControl<TextBlock>("WithdrawLimitText")!.Text is { Length: > 0 }, "withdraw settings loaded");
        drawer.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "添加账户").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => drawer.FindControl<Control>("EditorBankPanel")!.IsVisible, "bank and branch fields shown");
        await Until(() => drawer.FindControl<ComboBox>("EditorBankBox")!.GetVisualDescendants()
            .OfType<TextBlock>().Any(t => t.Text == "示例银行"), "bank named by its display name");
    }
}
