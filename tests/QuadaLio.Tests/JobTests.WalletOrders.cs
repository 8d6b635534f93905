/*
 * Runs wallet jobs end to end against a server that JobWorld starts for each test. Some steps call
 * WalletService directly and mark orders paid in the server's store. Others act through
 * ShellViewModel commands, or through a ShellView shown in a headless window whose buttons are
 * pressed by raising Click events. Every wait goes through Until, which pumps the UI dispatcher
 * between checks, so view-model and view updates can land while a test waits. Tests join the
 * "Jobs" collection, so they run one at a time.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using QuadaLio.Infrastructure.Wallet;
using QuadaLio.Views;
using static QuadaLio.Tests.JobWorld;

namespace QuadaLio.Tests;

/// <summary>Wallet jobs through the shell's own commands and views.</summary>
[Collection("Jobs")]
public class JobWalletOrderTests
{
    /// <summary>
    /// Sends each character of the password as its own command parameter, in order. Each digit goes
    /// through Run, so it waits until the command is enabled again. An empty password sends
    /// nothing.
    /// </summary>
    private static async Task TypePayPasswordAsync(System.Windows.Input.ICommand digit, string password)
    {
        foreach (var d in password)
            await Run(digit, d.ToString());
    }

    /// <summary>
    /// A recharge made through the service must carry a payment URL and must not resolve to
    /// "success" until the store marks it paid. After that, the listed copy resolves to "success"
    /// and the new user has exactly one bill, whose change type is 2.
    /// </summary>
    [AvaloniaFact]
    public async Task Recharge_stays_unpaid_until_the_channel_pays_then_reads_as_success()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Gil");
        var service = new WalletService();

        // The last argument gets a fresh value on every run, so no two orders share it.
        var order = await service.CreateRechargeOrderAsync(shell.WalletDrawerSession, "20.00", "manual", "r-" + Guid.NewGuid().ToString("N"));
        Assert.NotEqual("success", WalletOrderStatus.ResolveRecharge(order).Code);
        Assert.False(string.IsNullOrWhiteSpace(order.PaymentUrl));

        // Order ids come back as strings while the store takes a long, so a non-numeric id would
        // make long.Parse throw here.
        world.Server.Store.MarkRechargePaid(long.Parse(order.Id));
        // Reads page 1 of up to 20 recharge orders and picks this order by id. Single fails if the
        // order is missing or listed twice.
        var paid = (await service.GetRechargeOrdersAsync(shell.WalletDrawerSession, 1, 20)).Items.Single(o => o.Id == order.Id);
        Assert.Equal("success", WalletOrderStatus.ResolveRecharge(paid).Code);
        // Single also asserts that this fresh user's first bill page holds only the one entry.
        Assert.Equal(2, (await service.GetBillsPageAsync(shell.WalletDrawerSession, 1, 20)).Items.Single().ChangeType);
    }

    /// <summary>
    /// Funds the user with 50.00, sets the pay password through its two-entry dialog, befriends a
    /// peer, opens their chat and transfers 12.5. The peer's own overview must then read "12.50".
    /// </summary>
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
        // The dialog's step text contains "2/" once the first six digits are taken. The same
        // digits are then entered again to confirm.
        await Until(() => shell.WalletPayPasswordStepText.Contains("2/"), "confirm step");
        await TypePayPasswordAsync(shell.WalletPayPasswordDigitCommand, "135790");
        await Until(() => !shell.IsWalletPayPasswordDialogOpen, "pay password set");

        // Refreshes after the approval so the peer is in the friend list before it is selected.
        // These steps match OpenFriendChatAsync, inlined.
        await Run(shell.RefreshContactsCommand);
        await Until(() => shell.ContactFriends.Any(f => f.FriendId == peer.UserId), "peer in the friend list");
        shell.SelectedContactFriend = shell.ContactFriends.Single(f => f.FriendId == peer.UserId);
        await Run(shell.StartContactFriendChatCommand);
        await Until(() => shell.SelectedConversation?.TargetId == peer.UserId, "chat with the peer open");
        await Run(shell.OpenPersonalTransferDialogCommand);
        // The amount is typed without a trailing zero, while the balance below is expected in
        // two-decimal form.
        shell.TransferAmountText = "12.5";
        await Run(shell.TransferNextStepCommand);
        await TypePayPasswordAsync(shell.TransferPayDigitCommand, "135790");
        // The transfer dialog closing after the sixth digit is the only sign of success waited on
        // before the peer's balance is read.
        await Until(() => !shell.IsTransferDialogOpen, "transfer sent");

        // Read through the peer's own session, not through the shell.
        Assert.Equal("12.50", (await service.GetOverviewAsync(peer)).Balance);
    }

    /// <summary>The shell's view in a window; the withdraw command opens its wallet drawer, loaded.</summary>
    private static async Task<WalletDrawerView> OpenWithdrawDrawerAsync(QuadaLio.ViewModels.ShellViewModel shell)
    {
        // The window has to be shown so the view's visual tree is built. Only then can
        // GetVisualDescendants find the drawer, and Single requires exactly one.
        var window = new Window { Content = new ShellView { DataContext = shell } };
        window.Show();
        await Run(shell.WalletWithdrawCommand);
        var drawer = window.GetVisualDescendants().OfType<WalletDrawerView>().Single();
        // A non-empty limit text marks the withdraw settings as loaded, so callers can fill fields
        // without racing that load.
        await Until(() => drawer.FindControl<TextBlock>("WithdrawLimitText")!.Text is { Length: > 0 }, "withdraw settings loaded");
        return drawer;
    }

    /// <summary>
    /// Matches buttons among logical descendants by exact string Content and clicks the last match
    /// in tree order. Last throws if nothing matches.
    /// </summary>
    private static void Click(Control root, string content) =>
        root.GetLogicalDescendants().OfType<Button>().Last(b => b.Content as string == content).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Opens the account editor from the withdraw drawer. The test checks that the server's bank
    /// shows by its display name in the bank box, switches to the wechat channel, fills name and
    /// mobile, and saves. The stored account must then list with its channel display name.
    /// </summary>
    [AvaloniaFact]
    public async Task Account_form_offers_the_servers_banks_and_a_wechat_account()
    {
        await using var world = await StartAsync();
        // The mobile is kept so a second login of the same account can read the saved account back
        // through the service.
        var mobile = NewMobile();
        var drawer = await OpenWithdrawDrawerAsync(await world.NewUserAsync("Ida", mobile));

        Click(drawer, "添加账户");
        await Until(() => drawer.FindControl<Control>("EditorBankPanel")!.IsVisible, "bank and branch fields shown");
        await Until(() => drawer.FindControl<ComboBox>("EditorBankBox")!.GetVisualDescendants()
            .OfType<TextBlock>().Any(t => t.Text == "示例银行"), "bank named by its display name");

        // Channel buttons carry their WalletPaymentChannel in Tag and are picked by its Code.
        // Single fails if the wechat code is absent or repeated.
        drawer.FindControl<Panel>("EditorChannelsPanel")!.Children.OfType<Button>().Single(b => (b.Tag as WalletPaymentChannel)?.Code == "wechat")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => drawer.FindControl<Control>("EditorMobilePanel")!.IsVisible, "WeChat mobile field shown");
        drawer.FindControl<TextBox>("EditorAccountNameBox")!.Text = "Ida";
        drawer.FindControl<TextBox>("EditorMobileBox")!.Text = "13900001234";
        drawer.FindControl<Button>("SaveAccountButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Store reads take the store's Gate lock, the same lock JobWorld.UserId takes.
        await Until(() => { lock (world.Server.Store.Gate) return world.Server.Store.Accounts.Any(a => a.Fields["channel"] == "wechat" && a.Fields["mobile"] == "13900001234"); }, "WeChat account saved");
        // Reading through a second login checks the server's record rather than the drawer's
        // state. Assert.Single also requires it to be the user's only account.
        var account = Assert.Single(await new WalletService().GetWithdrawAccountsAsync(await world.SecondDeviceAsync(mobile)));
        Assert.Equal("微信", account.DisplayName);
    }

    /// <summary>
    /// All setup runs on a second login of the same account: 50.00 funded, pay password set, one
    /// bank card account. The shell learns of it only through its refresh. Withdrawing 20 from the
    /// drawer must leave 50.00 − 20 = 30.00 on the wallet page.
    /// </summary>
    [AvaloniaFact]
    public async Task Withdraw_from_the_drawer_lowers_the_wallet_pages_balance()
    {
        await using var world = await StartAsync();
        var mobile = NewMobile();
        var shell = await world.NewUserAsync("Jay", mobile);
        var me = await world.SecondDeviceAsync(mobile);
        var service = new WalletService();
        await world.FundAsync(me, "50.00");
        await service.SetPayPasswordAsync(me, "135790", CancellationToken.None);
        await service.CreateWithdrawAccountAsync(me, new WalletWithdrawAccountInput { Channel = "bank_card", AccountName = "Jay", AccountNo = "6222000011112222", BankCode = "demo", BranchName = "Main" });
        await Run(shell.RefreshWalletCommand);
        await Until(() => shell.WalletBalanceDisplayText.Contains("50.00"), "balance shown");

        var drawer = await OpenWithdrawDrawerAsync(shell);
        // The drawer picks the only account on its own, and its name text shows the bank's display
        // name.
        await Until(() => drawer.FindControl<TextBlock>("WithdrawAccountNameText")!.Text == "示例银行", "account chosen");
        drawer.FindControl<TextBox>("WithdrawAmountBox")!.Text = "20";
        drawer.FindControl<Button>("PrimarySubmitButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var prompt = drawer.FindControl<Control>("WithdrawPayPasswordPrompt")!;
        await Until(() => prompt.IsVisible, "pay password asked");
        // Click is scoped to the prompt, so only the prompt's own digit buttons are pressed.
        foreach (var digit in "135790")
            Click(prompt, digit.ToString());
        // No refresh command runs here, so the lowered balance must reach the wallet page on its
        // own.
        await Until(() => shell.WalletBalanceDisplayText.Contains("30.00"), "balance lowered on the wallet page");
    }

    /// <summary>
    /// Starts a 30 recharge from the drawer and waits for the cashier panel. The store then marks
    /// the order paid while the cashier is still open, and the wallet balance must update with no
    /// command run.
    /// </summary>
    [AvaloniaFact]
    public async Task Recharge_paid_while_its_cashier_is_open_refreshes_the_wallet()
    {
        await using var world = await StartAsync();
        var mobile = NewMobile();
        var shell = await world.NewUserAsync("Ola", mobile);
        var window = new Window { Content = new ShellView { DataContext = shell } };
        window.Show();
        await Run(shell.WalletRechargeCommand);
        var drawer = window.GetVisualDescendants().OfType<WalletDrawerView>().Single();
        await Until(() => drawer.FindControl<TextBlock>("RechargeLimitText")!.Text is { Length: > 0 }, "recharge settings loaded");
        drawer.FindControl<TextBox>("RechargeAmountBox")!.Text = "30";
        drawer.FindControl<Button>("PrimarySubmitButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => drawer.FindControl<Control>("RechargeCashierPanel")!.IsVisible, "cashier shown");

        long order;
        // The user is new, so the drawer's submit made the only order for this user id; Single
        // fails otherwise.
        lock (world.Server.Store.Gate) order = world.Server.Store.Orders.Single(o => o.UserId == world.UserId(mobile)).Id;
        world.Server.Store.MarkRechargePaid(order);
        // The wait's label names wallet.order.updated as what carries the change to the shell.
        await Until(() => shell.WalletBalanceDisplayText.Contains("30.00"), "wallet refreshed by wallet.order.updated");
    }

    /// <summary>
    /// A withdraw of 20.00 is made through the service. The drawer's history must then show exactly
    /// one entry, and clicking it must show a detail with that amount and the order's number.
    /// </summary>
    [AvaloniaFact]
    public async Task Withdraw_order_is_listed_in_the_history_and_opens_its_detail()
    {
        await using var world = await StartAsync();
        var mobile = NewMobile();
        var shell = await world.NewUserAsync("Pia", mobile);
        var me = await world.SecondDeviceAsync(mobile);
        var service = new WalletService();
        await world.FundAsync(me, "50.00");
        await service.SetPayPasswordAsync(me, "135790", CancellationToken.None);
        var account = await service.CreateWithdrawAccountAsync(me, new WalletWithdrawAccountInput { Channel = "alipay", AccountName = "Pia", AccountNo = "pia@pay" });
        var order = await service.CreateWithdrawOrderAsync(me, "20.00", "alipay", account.Id, "135790", Guid.NewGuid().ToString("N"));

        var drawer = await OpenWithdrawDrawerAsync(shell);
        ((Button)drawer.FindControl<TextBlock>("PrimaryHistoryText")!.Parent!).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var history = drawer.FindControl<Panel>("HistoryItemsPanel")!;
        // Exactly one history button, although this user also has the funding recharge order.
        await Until(() => history.Children.OfType<Button>().Count() == 1, "the order listed");
        history.Children.OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The detail only counts as shown once both the amount and the order number are present.
        await Until(() => drawer.FindControl<TextBlock>("OrderDetailAmountText")!.Text?.Contains("20.00") == true
            && drawer.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == order.OrderNo), "detail of the order shown");
    }
}
