/*
 * Walks the ways into the program, from the startup endpoint page through registering, logging in,
 * logging out, restarting with a saved session, QR login and password reset. Each test builds a
 * host from the test world and moves through its pages only by setting view-model properties and
 * running commands, then waits on the host's current page. The restart test relies on the session
 * saved in the shared data folder by the earlier login, and the QR and reset tests take values the
 * server store holds, a pending ticket or the last SMS code, and feed them back in.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.ViewModels;
using static QuadaLio.Tests.JobWorld;

namespace QuadaLio.Tests;

/// <summary>The way in (startup entry, register, login, QR login, forgotten password), driven through the program's own view models.</summary>
[Collection("Jobs")]
public class JobEntryTests
{
    [AvaloniaFact]
    public async Task Host_opens_on_the_startup_entry_page_when_nothing_is_saved()
    {
        await using var world = await StartAsync();
        var host = world.NewHost();
        // With nothing saved, the host opens on the startup page and its endpoint field is empty.
        Assert.IsType<StartupEndpointViewModel>(host.CurrentPage);
        Assert.Equal("", ((StartupEndpointViewModel)host.CurrentPage).EndpointDialogUrl);
    }

    [AvaloniaFact]
    public async Task Startup_entry_resolves_to_this_machine_and_shows_login()
    {
        await using var world = await StartAsync();
        var host = world.NewHost();
        var startup = (StartupEndpointViewModel)host.CurrentPage;
        // Passing the startup page must fill both endpoint fields with the test server's addresses
        // and land on login.
        Assert.IsType<LoginViewModel>(await world.PassStartupAsync(host));
        Assert.Equal(world.Server.ApiBaseUrl, startup.EndpointApiBaseUrlText);
        Assert.Equal(world.Server.TcpBaseUrl, startup.EndpointTcpBaseUrlText);
    }

    [AvaloniaFact]
    public async Task Register_with_sms_code_opens_the_shell_with_its_conversation_list()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Alice");
        Assert.Equal("Alice", shell.DisplayName);
        // A new shell opens on the messages menu item.
        Assert.Equal("messages", shell.SelectedMenuItem?.Id);
        Assert.NotNull(shell.Conversations);
    }

    [AvaloniaFact]
    public async Task Password_login_logout_and_restart_restore_the_saved_session()
    {
        await using var world = await StartAsync();
        var mobile = NewMobile();
        var host = world.NewHost();
        await world.PassStartupAsync(host);
        // RegisterAsync returns the shell that registration opens.
        var registered = await world.RegisterAsync(host, mobile, "Bob");

        await Run(registered.LogoutCommand);
        await Until(() => host.CurrentPage is LoginViewModel, "login page after logout", host);
        var login = (LoginViewModel)host.CurrentPage;
        login.Account = mobile;
        // A wrong password must leave the same login page in place rather than moving on.
        login.Password = "wrong-password";
        await Run(login.LoginCommand);
        // The failure has settled once the page is no longer busy and the login command can run
        // again.
        await Until(() => !login.IsBusy && login.LoginCommand.CanExecute(null), "failed login settles", host);
        Assert.Same(login, host.CurrentPage);

        // The login succeeds with this password, so it is the one registration set for this
        // mobile.
        login.Password = "secret123";
        await Run(login.LoginCommand);
        await Until(() => host.CurrentPage is ShellViewModel, "shell after password login", host);
        var shell = (ShellViewModel)host.CurrentPage;
        // The first shell is disposed before a second host is built over the same data folder.
        await shell.DisposeAsync();

        // Restart: a new host over the same data folder passes the startup page straight to the shell.
        var restarted = world.NewHost();
        var startup = Assert.IsType<StartupEndpointViewModel>(restarted.CurrentPage);
        // The dialog starts with the saved entry url; a trailing slash is trimmed on both sides so
        // a difference in only that does not fail the check.
        Assert.Equal(world.Server.EntryUrl.TrimEnd('/'), startup.EndpointDialogUrl.TrimEnd('/'));
        // Applying the saved endpoint goes straight to the shell, with no login page, because a
        // session is saved.
        await Run(startup.ApplyEndpointSettingsCommand);
        await Until(() => restarted.CurrentPage is ShellViewModel, "shell after restart", restarted);
        Assert.Equal("Bob", ((ShellViewModel)restarted.CurrentPage).DisplayName);
    }

    [AvaloniaFact]
    public async Task Qr_login_shows_a_code_and_signs_in_once_the_phone_confirms()
    {
        await using var world = await StartAsync();
        // The phone is a second account, registered and logged in directly, which later confirms
        // the QR ticket.
        var phone = await TestServer.RegisterAndLoginAsync(world.Server, new AuthService(), NewMobile());
        var host = world.NewHost();
        var login = Assert.IsType<LoginViewModel>(await world.PassStartupAsync(host));

        // A registration that fails, then a switch back to login, leaves the QR button enabled.
        var qrButton = new Button { Command = login.ShowQrLoginCommand };
        // The button is put in a shown window so that IsEffectivelyEnabled reflects whether the QR
        // command can run.
        new Window { Content = qrButton }.Show();
        await Run(login.ShowRegisterCommand);
        login.RegisterAccount = NewMobile();
        login.RegisterNickname = "Nobody";
        login.RegisterPassword = login.RegisterPasswordConfirm = "secret123";
        // The registration is expected to fail; only the button state afterwards is checked.
        login.RegisterSmsCode = "000000";
        await Run(login.RegisterCommand);
        await Until(() => !login.IsBusy, "failed registration finished", host);
        await Run(login.ShowLoginCommand);
        Assert.True(qrButton.IsEffectivelyEnabled);

        await Run(login.ShowQrLoginCommand);
        await Until(() => login.IsQrLoginReady, "QR code shown", host);
        await Task.Delay(1500); // at least one poll while nobody confirmed
        Assert.Same(login, host.CurrentPage);
        string ticket;
        lock (world.Server.Store.Gate)
            ticket = world.Server.Store.QrTickets.Values.Single(t => t.Status == "pending").Ticket;
        // Confirming the ticket on the server is what the login page's polling must pick up.
        world.Server.Store.ConfirmQrLogin(ticket, long.Parse(phone.UserId));

        await Until(() => host.CurrentPage is ShellViewModel, "shell after QR confirm", host);
        // The shell signs in as the phone's account, not a new one.
        Assert.Equal(phone.DisplayName, ((ShellViewModel)host.CurrentPage).DisplayName);
    }

    [AvaloniaFact]
    public async Task Forgot_password_resets_it_with_the_sms_code()
    {
        await using var world = await StartAsync();
        var mobile = NewMobile();
        var host = world.NewHost();
        await world.PassStartupAsync(host);
        // Registers a user and logs out, leaving a known mobile to reset.
        await Run((await world.RegisterAsync(host, mobile, "Dan")).LogoutCommand);
        await Until(() => host.CurrentPage is LoginViewModel, "login page after logout", host);
        var login = (LoginViewModel)host.CurrentPage;

        await Run(login.ShowForgotPasswordCommand);
        login.ForgotPasswordMobile = mobile;
        await Run(login.SendForgotPasswordSmsCodeCommand);
        // The code is read from the store's last SMS for this mobile under the forgot-password
        // purpose.
        await Until(() => world.Server.Store.LastSmsCode(mobile, "forgot_login_password") is not null, "forgot SMS code", host);
        login.ForgotPasswordCode = world.Server.Store.LastSmsCode(mobile, "forgot_login_password")!;
        login.ForgotPasswordNewPassword = "newsecret1";
        login.ForgotPasswordConfirmPassword = "newsecret1";
        await Run(login.SubmitForgotPasswordCommand);
        // A successful reset returns the page to login mode.
        await Until(() => login.IsLoginMode, "back to login after reset", host);

        login.Account = mobile;
        login.Password = "newsecret1";
        await Run(login.LoginCommand);
        // Logging in with the new password proves the reset took effect on the server.
        await Until(() => host.CurrentPage is ShellViewModel, "shell with the new password", host);
    }
}
