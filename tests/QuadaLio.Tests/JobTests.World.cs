using System.Windows.Input;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Wallet;
using QuadaLio.Server;
using QuadaLio.ViewModels;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(QuadaLio.Tests.JobTestApp))]

namespace QuadaLio.Tests;

/// <summary>The program's own App on the headless platform, for the job tests.</summary>
public static class JobTestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // The App reads its settings at start: point it at a throwaway folder before anything runs.
        JobWorld.UseDataFolder(Path.Combine(Path.GetTempPath(), "quadalio-job-tests", "app-" + Environment.ProcessId));
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

/// <summary>Job tests share process-wide state (the data folder, the endpoint registry): one at a time.</summary>
[CollectionDefinition("Jobs", DisableParallelization = true)]
public sealed class JobCollection;

/// <summary>One job test's world: a stand-in server and a data folder of its own, and the hosts it opened.</summary>
public sealed class JobWorld : IAsyncDisposable
{
    private readonly List<AppHostViewModel> _hosts = [];

    private JobWorld(StandInServer server, string dataFolder)
    {
        Server = server;
        DataFolder = dataFolder;
    }

    public StandInServer Server { get; }

    /// <summary>The last toast of each host, for failure messages.</summary>
    public string Toasts => string.Join(" | ", _hosts.Select(h => h.ToastMessage));
    public string DataFolder { get; }

    public static async Task<JobWorld> StartAsync()
    {
        var folder = Path.Combine(Path.GetTempPath(), "quadalio-job-tests", Guid.NewGuid().ToString("N"));
        UseDataFolder(folder);
        return new JobWorld(await TestServer.StartAsync(), folder);
    }

    /// <summary>The program keeps its files under the XDG folders (AppRuntimePaths), read on every use.</summary>
    public static void UseDataFolder(string folder)
    {
        // GetFolderPath answers "" for a folder that does not exist, so each is made first.
        foreach (var (name, sub) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data"), ("XDG_CACHE_HOME", "cache") })
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(folder, sub)).FullName);
    }

    public long UserId(string mobile)
    {
        lock (Server.Store.Gate) return Server.Store.Users.Values.Single(u => u.Mobile == mobile).Id;
    }

    public static string NewMobile() => "139" + Random.Shared.Next(10000000, 99999999);

    /// <summary>Starts the program's host, as the main window does.</summary>
    public AppHostViewModel NewHost()
    {
        var host = new AppHostViewModel();
        _hosts.Add(host);
        return host;
    }

    /// <summary>Startup page: enter this machine's entry address and apply it, then wait for the next page.</summary>
    public async Task<ViewModelBase> PassStartupAsync(AppHostViewModel host)
    {
        var startup = Assert.IsType<StartupEndpointViewModel>(host.CurrentPage);
        startup.EndpointDialogUrl = Server.EntryUrl;
        await Run(startup.ApplyEndpointSettingsCommand);
        await Until(() => host.CurrentPage != startup, "startup page left", host);
        return host.CurrentPage;
    }

    /// <summary>Registers a new user through the login page (mobile + SMS code) and returns the shell it opens.</summary>
    public async Task<ShellViewModel> RegisterAsync(AppHostViewModel host, string mobile, string nickname, string password = "secret123")
    {
        var login = Assert.IsType<LoginViewModel>(host.CurrentPage);
        await Run(login.ShowRegisterCommand);
        login.RegisterAccount = mobile;
        login.RegisterNickname = nickname;
        login.RegisterPassword = password;
        login.RegisterPasswordConfirm = password;
        await Run(login.SendRegisterSmsCodeCommand);
        await Until(() => Server.Store.LastSmsCode(mobile, "register") is not null, "register SMS code sent", host);
        login.RegisterSmsCode = Server.Store.LastSmsCode(mobile, "register")!;
        await Run(login.RegisterCommand);
        await Until(() => host.CurrentPage is ShellViewModel, "shell after register", host);
        return (ShellViewModel)host.CurrentPage;
    }

    /// <summary>A fresh host taken from start to a signed-in shell of a new user.</summary>
    public async Task<ShellViewModel> NewUserAsync(string nickname, string? mobile = null)
    {
        var host = NewHost();
        await PassStartupAsync(host);
        return await RegisterAsync(host, mobile ?? NewMobile(), nickname);
    }

    /// <summary>Another user, on the services alone (the other side of a job).</summary>
    public Task<LoginSession> PeerAsync() => TestServer.RegisterAndLoginAsync(Server, new AuthService(), NewMobile());

    /// <summary>The same account signed in on a second device, on the services alone.</summary>
    public Task<LoginSession> SecondDeviceAsync(string mobile, string password = "secret123")
        => new AuthService().LoginAsync(Server.EntryUrl, mobile, password, CancellationToken.None);

    /// <summary>Recharges through the wallet service; only this test's call marks it paid.</summary>
    public async Task FundAsync(LoginSession session, string amount)
    {
        var order = await new WalletService().CreateRechargeOrderAsync(session, amount, "manual", Guid.NewGuid().ToString("N"), CancellationToken.None);
        Server.Store.MarkRechargePaid(long.Parse(order.Id));
    }

    /// <summary>The peer applies; the shell's user approves from the applications tab.</summary>
    public static async Task<ContactApplicationItemViewModel> AcceptFriendAsync(ShellViewModel shell, LoginSession peer)
    {
        await Until(() => shell.MyProfileUserId != "", "my profile loaded");
        var me = shell.MyProfileUserId;
        await new FriendService().SendApplicationAsync(peer, me, "hi", CancellationToken.None);
        await Run(shell.SelectContactTabCommand, shell.ContactTabs.Single(t => t.Id == "applications"));
        await Run(shell.RefreshContactsCommand);
        await Until(() => shell.ContactApplications.Any(a => a.PeerId == peer.UserId), "application listed");
        var application = shell.ContactApplications.Single(a => a.PeerId == peer.UserId);
        await Run(shell.ApproveFriendApplicationCommand, application);
        await Until(() => application.Status == 1, "application approved");
        return application;
    }

    /// <summary>Befriends the peer, then creates a group with them from the create-group dialog; its chat opens.</summary>
    public static async Task CreateGroupWithAsync(ShellViewModel shell, LoginSession peer, string name)
    {
        await AcceptFriendAsync(shell, peer);
        await Run(shell.RefreshContactsCommand);
        await Until(() => shell.ContactFriends.Any(f => f.FriendId == peer.UserId), "peer in the friend list");
        await Run(shell.OpenCreateGroupDialogCommand);
        shell.CreateGroupName = name;
        await Run(shell.ToggleCreateGroupMemberCommand, shell.CreateGroupMembers.Single(m => m.FriendId == peer.UserId));
        await Run(shell.SubmitCreateGroupCommand);
        await Until(() => shell.SelectedConversation is { ChatType: 2 } group && group.Name == name, "own group open");
    }

    /// <summary>Befriends the peer, then opens the chat with them from the friend list.</summary>
    public static async Task OpenFriendChatAsync(ShellViewModel shell, LoginSession peer)
    {
        await AcceptFriendAsync(shell, peer);
        await Run(shell.RefreshContactsCommand);
        await Until(() => shell.ContactFriends.Any(f => f.FriendId == peer.UserId), "peer in the friend list");
        shell.SelectedContactFriend = shell.ContactFriends.Single(f => f.FriendId == peer.UserId);
        await Run(shell.StartContactFriendChatCommand);
        await Until(() => shell.SelectedConversation?.TargetId == peer.UserId, "chat with the peer open");
    }

    /// <summary>Clicks the command once it is enabled, as a user would.</summary>
    public static async Task Run(ICommand command, object? parameter = null)
    {
        await Until(() => command.CanExecute(parameter), "command enabled");
        command.Execute(parameter);
    }

    /// <summary>Lets the UI thread run until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, string what, AppHostViewModel? host = null, int timeoutMs = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                Assert.Fail("Timed out waiting for: " + what + (host is null ? "" : " (last toast: " + host.ToastMessage + ")"));
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
    }

    /// <summary>Polls an outside check (the server, a peer's services) until it holds.</summary>
    public static async Task UntilAsync(Func<Task<bool>> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) Assert.Fail("Timed out waiting for: " + what);
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var host in _hosts)
            if (host.CurrentPage is ShellViewModel shell)
                await shell.DisposeAsync();
        await Server.DisposeAsync();
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }
}
