/*
 * Shows the signed-in user's withdrawal accounts as cards and lets them add, edit, make default or
 * delete one. When the window opens, LoadAccountsAsync fetches the list from WalletService with
 * the LoginSession and RenderAccounts rebuilds every card. Each card's buttons carry their account
 * in Tag, so one handler per action serves all cards. Adding and editing go through a modal editor
 * window, and the list reloads only when it reports a save. A shared _busy flag keeps loads and
 * changes from overlapping, and a delete needs a second click on the same account within five
 * seconds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Wallet;

namespace QuadaLio.Views;

public partial class WalletWithdrawAccountsWindow : Window
{
    private readonly WalletService _service;
    private readonly MediaUploadService _mediaUploadService;
    private readonly LoginSession _session;
    private readonly WalletPaymentSettings _settings;
    /// <summary>
    /// Set while a load, set-default or delete call is in flight; each of those entry points
    /// returns early while it is set, so repeated clicks are ignored.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Account armed by the first delete click; empty means none is armed. _pendingDeleteUntil
    /// holds the deadline for the confirming click.
    /// </summary>
    private string _pendingDeleteId = string.Empty;
    private DateTimeOffset _pendingDeleteUntil;

    /// <summary>
    /// Builds only the XAML and leaves the dependencies null; the load and action methods then
    /// return without doing anything.
    /// </summary>
    public WalletWithdrawAccountsWindow()
    {
        InitializeComponent();
    }

    public WalletWithdrawAccountsWindow(
        WalletService service,
        MediaUploadService mediaUploadService,
        LoginSession session,
        WalletPaymentSettings settings)
        : this()
    {
        _service = service;
        _mediaUploadService = mediaUploadService;
        _session = session;
        _settings = settings;
        // Loading waits for Opened so the named controls exist. The lambda is fire-and-forget,
        // which is fine because LoadAccountsAsync catches its own exceptions.
        Opened += async (_, _) => await LoadAccountsAsync();
    }

    private async Task LoadAccountsAsync()
    {
        // A busy check here makes a reload silently do nothing, so callers that hold _busy must
        // clear it before calling.
        if (_busy || _service is null || _session is null)
        {
            return;
        }

        _busy = true;
        StatusText.Text = "正在加载收款账户...";
        try
        {
            var accounts = await _service.GetWithdrawAccountsAsync(_session);
            RenderAccounts(accounts);
            // An empty list leaves the status blank because EmptyPanel is shown instead.
            StatusText.Text = accounts.Count == 0 ? string.Empty : $"共 {accounts.Count} 个收款账户";
        }
        catch (Exception ex)
        {
            // On failure the cards already on screen stay, and only the error message changes.
            StatusText.Text = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private void RenderAccounts(IReadOnlyList<WalletWithdrawAccount> accounts)
    {
        AccountsPanel.Children.Clear();
        EmptyPanel.IsVisible = accounts.Count == 0;
        // Descending on a bool puts default accounts first; the rest follow in display-name order.
        foreach (var account in accounts
                     .OrderByDescending(item => item.IsDefault)
                     .ThenBy(item => item.DisplayName))
        {
            AccountsPanel.Children.Add(CreateAccountCard(account));
        }
    }

    private Control CreateAccountCard(WalletWithdrawAccount account)
    {
        var border = new Border
        {
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.Parse("#FFFFFFFF")),
            BorderBrush = new SolidColorBrush(Color.Parse("#E1E6ED")),
            BorderThickness = new Thickness(1)
        };

        // Fixed 48-wide icon column, text filling the middle, and actions sized to their buttons;
        // the icon stays in column 0 by default.
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("48,*,Auto"), ColumnSpacing = 12 };
        root.Children.Add(CreateAccountIcon(account));

        var text = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 1);
        var nameLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        nameLine.Children.Add(new TextBlock
        {
            Text = account.DisplayName,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.Parse("#172033"))
        });
        if (account.IsDefault)
        {
            nameLine.Children.Add(new Border
            {
                Padding = new Thickness(7, 2),
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.Parse("#E8F1FF")),
                Child = new TextBlock
                {
                    Text = "默认",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.Parse("#2F6FED"))
                }
            });
        }

        text.Children.Add(nameLine);
        text.Children.Add(new TextBlock
        {
            Text = $"{account.AccountName}  ·  {account.DisplayAccount}",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#6B7280"))
        });
        if (!string.IsNullOrWhiteSpace(account.BranchName))
        {
            text.Children.Add(new TextBlock
            {
                Text = account.BranchName,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.Parse("#8B93A1")),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }

        root.Children.Add(text);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 2);
        // A default account gets no set-default button, so only edit and delete appear on it.
        if (!account.IsDefault)
        {
            actions.Children.Add(CreateActionButton("设为默认", account, OnSetDefault));
        }

        actions.Children.Add(CreateActionButton("编辑", account, OnEditAccount));
        var delete = CreateActionButton("删除", account, OnDeleteAccount);
        delete.Foreground = new SolidColorBrush(Color.Parse("#E5484D"));
        actions.Children.Add(delete);
        root.Children.Add(actions);

        border.Child = root;
        return border;
    }

    private Control CreateAccountIcon(WalletWithdrawAccount account)
    {
        // Only bank cards with a logo URL use a remote image; every other case falls through to a
        // coloured letter tile.
        if (account.Channel == "bank_card" && !string.IsNullOrWhiteSpace(account.BankLogoUrl))
        {
            var iconBorder = new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(8),
                Background = Brushes.White
            };
            iconBorder.Child = new RemoteImageView
            {
                ImageUrl = ResolveResourceUrl(account.BankLogoUrl),
                ImageStretch = Stretch.Uniform
            };
            return iconBorder;
        }

        // Any channel other than the two named ones, bank cards without a logo included, gets the
        // bank letter and colour.
        var (text, hex) = account.Channel switch
        {
            "alipay" => ("支", "#1677FF"),
            "wechat" => ("微", "#07C160"),
            _ => ("银", "#4F6BED")
        };
        return new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.Parse(hex)),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 18,
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }

    /// <summary>
    /// The account goes into Tag so a shared handler can tell which card was clicked; every render
    /// creates new buttons, so handlers are attached once per button.
    /// </summary>
    private static Button CreateActionButton(
        string text,
        WalletWithdrawAccount account,
        EventHandler<RoutedEventArgs> handler)
    {
        var button = new Button
        {
            Content = text,
            Tag = account,
            Padding = new Thickness(10, 6),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        button.Click += handler;
        return button;
    }

    private async void OnAddAccount(object? sender, RoutedEventArgs e)
    {
        // Opens the editor with no existing account.
        await OpenEditorAsync(null);
    }

    private async void OnEditAccount(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: WalletWithdrawAccount account })
        {
            await OpenEditorAsync(account);
        }
    }

    private async Task OpenEditorAsync(WalletWithdrawAccount? account)
    {
        if (_service is null || _mediaUploadService is null || _session is null || _settings is null)
        {
            return;
        }

        var editor = new WalletWithdrawAccountEditWindow(
            _service,
            _mediaUploadService,
            _session,
            _settings,
            account);
        // Waits for the modal editor to close; only a true result triggers a reload.
        var saved = await editor.ShowDialog<bool>(this);
        if (saved)
        {
            await LoadAccountsAsync();
        }
    }

    private async void OnSetDefault(object? sender, RoutedEventArgs e)
    {
        if (_busy || _service is null || _session is null
            || sender is not Button { Tag: WalletWithdrawAccount account })
        {
            return;
        }

        _busy = true;
        StatusText.Text = "正在设置默认账户...";
        try
        {
            await _service.SetDefaultWithdrawAccountAsync(_session, account.Id);
            // Cleared before the reload because LoadAccountsAsync returns immediately while _busy
            // is set; the reload sets it again itself.
            _busy = false;
            await LoadAccountsAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            _busy = false;
        }
    }

    private async void OnDeleteAccount(object? sender, RoutedEventArgs e)
    {
        if (_busy || _service is null || _session is null
            || sender is not Button { Tag: WalletWithdrawAccount account })
        {
            return;
        }

        // Two-click confirm: a first click on account A arms A until now+5s. A second click on A
        // before then deletes it, while a click on another account or after the deadline just
        // re-arms.
        if (!string.Equals(_pendingDeleteId, account.Id, StringComparison.Ordinal)
            || DateTimeOffset.Now > _pendingDeleteUntil)
        {
            _pendingDeleteId = account.Id;
            _pendingDeleteUntil = DateTimeOffset.Now.AddSeconds(5);
            StatusText.Text = $"再次点击“删除”以确认删除 {account.DisplayName} 收款账户";
            return;
        }

        _busy = true;
        StatusText.Text = "正在删除收款账户...";
        try
        {
            await _service.DeleteWithdrawAccountAsync(_session, account.Id);
            // Disarms so the next delete click starts a fresh confirmation.
            _pendingDeleteId = string.Empty;
            _busy = false;
            await LoadAccountsAsync();
        }
        catch (Exception ex)
        {
            // The armed id is kept on failure, so another click before the deadline retries the
            // delete straight away.
            StatusText.Text = ex.Message;
            _busy = false;
        }
    }

    private string ResolveResourceUrl(string value)
    {
        // A value starting with a slash skips the absolute check, so a rooted path is always
        // joined to the base rather than taken as an absolute URI.
        if (!value.StartsWith("/", StringComparison.Ordinal) && Uri.TryCreate(value, UriKind.Absolute, out _))
        {
            return value;
        }

        // Slashes are trimmed on both sides so exactly one joins them: base "X/static/" and value
        // "/logos/a.png" give "X/static/logos/a.png". Without a session the result is just
        // "/logos/a.png".
        return $"{_session?.StaticBaseUrl ?? string.Empty}".TrimEnd('/') + "/" + value.TrimStart('/');
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
