/*
 * Builds the withdraw-account list and the add/edit account editor for the wallet drawer, entirely
 * in code rather than markup. RenderAccountRows rebuilds one row per account, and each row's
 * buttons carry their account in Tag so the shared click handlers know which account was clicked.
 * Selecting a row stores it in _selectedWithdrawAccount and closes the secondary view. Edit and
 * add both go through OpenAccountEditor, which records that the editor returns to the accounts
 * view and then fills the editor from _settings and _editingAccount. Channel choice in the editor
 * lives in _selectedEditorChannel, which is mirrored onto the channel buttons kept in
 * _editorChannelButtons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using FluentAvalonia.UI.Controls;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Wallet;

namespace QuadaLio.Views;

public partial class WalletDrawerView : UserControl
{
    private void RenderAccountRows(IReadOnlyList<WalletWithdrawAccount> accounts)
    {
        // Rows are rebuilt from scratch on every call, so earlier rows and their click handlers
        // are dropped with the old controls.
        AccountsItemsPanel.Children.Clear();
        AccountsEmptyPanel.IsVisible = accounts.Count == 0;

        // The default account sorts first because OrderByDescending on a bool puts true before
        // false; ties then sort by DisplayName with the default string comparer, e.g. accounts "B"
        // (default) and "A" render as B, A.
        foreach (var account in accounts.OrderByDescending(static item => item.IsDefault).ThenBy(static item => item.DisplayName))
            AccountsItemsPanel.Children.Add(CreateAccountRow(account));
    }

    /// <summary>
    /// Builds a bordered two-column row: column 0 is a full-width select button holding icon and
    /// text, and column 1 holds the per-account action buttons, so action clicks do not also select
    /// the row.
    /// </summary>
    private Control CreateAccountRow(WalletWithdrawAccount account)
    {
        // Matches by Id with ordinal comparison. When nothing is selected, the comparison is
        // against null, so only an account whose Id is also null counts as selected.
        var selected = string.Equals(account.Id, _selectedWithdrawAccount?.Id, StringComparison.Ordinal);
        var border = new Border
        {
            Padding = new Thickness(15, 13),
            CornerRadius = new CornerRadius(8),
            Background = FindBrush("PanelBrush", Brushes.White),
            BorderBrush = selected
                ? new SolidColorBrush(Color.Parse("#78A8F8"))
                : FindBrush("LineBrush", Brushes.LightGray),
            BorderThickness = new Thickness(1)
        };

        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };

        var selectButton = new Button
        {
            Tag = account,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // OnSelectAccount reads the account back from Tag, so Tag must be set on this button and
        // not on its content.
        selectButton.Click += OnSelectAccount;

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("50,*"),
            ColumnSpacing = 12
        };

        content.Children.Add(new WalletPaymentMethodIcon
        {
            Channel = account.Channel,
            LogoUrl = ResolveResourceUrl(account.BankLogoUrl),
            Width = 44,
            Height = 44,
            VerticalAlignment = VerticalAlignment.Center
        });

        var textPanel = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(textPanel, 1);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        titleRow.Children.Add(new TextBlock
        {
            Text = account.DisplayName,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = FindBrush("InkBrush", Brushes.Black)
        });
        // Default badge; it appears alongside the "current" badge below when the account is both
        // default and selected.
        if (account.IsDefault)
            titleRow.Children.Add(new Border
            {
                Padding = new Thickness(7, 2),
                CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(Color.Parse("#E8F1FF")),
                Child = new TextBlock
                {
                    Text = "默认",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.Parse("#2F6FED"))
                }
            });
        if (selected)
            titleRow.Children.Add(new Border
            {
                Padding = new Thickness(7, 2),
                CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(Color.Parse("#EAF7EF")),
                Child = new TextBlock
                {
                    Text = "当前使用",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.Parse("#168A4A"))
                }
            });
        textPanel.Children.Add(titleRow);

        textPanel.Children.Add(new TextBlock
        {
            Text = $"{account.AccountName}  ·  {account.DisplayAccount}",
            FontSize = 12,
            Foreground = FindBrush("MutedInkBrush", Brushes.Gray),
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        // The branch line is added only when BranchName has visible text, so accounts without one
        // get a two-line card.
        if (!string.IsNullOrWhiteSpace(account.BranchName))
            textPanel.Children.Add(new TextBlock
            {
                Text = account.BranchName,
                FontSize = 11,
                Foreground = FindBrush("MutedInkBrush", Brushes.Gray),
                TextTrimming = TextTrimming.CharacterEllipsis
            });

        content.Children.Add(textPanel);
        selectButton.Content = content;
        root.Children.Add(selectButton);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 1);
        // The set-default action is offered only for non-default accounts.
        if (!account.IsDefault)
            actions.Children.Add(CreateAccountActionButton("设为默认", account, SetDefaultWithdrawAccount_Click));
        actions.Children.Add(CreateAccountActionButton("编辑", account, OnEditAccount));
        var deleteButton = CreateAccountActionButton("删除", account, OnDeleteWithdrawAccountClick);
        deleteButton.Foreground = new SolidColorBrush(Color.Parse("#D14343"));
        actions.Children.Add(deleteButton);
        root.Children.Add(actions);

        border.Child = root;
        return border;
    }

    /// <summary>
    /// Each action button carries the account in Tag; every handler passed here is expected to read
    /// the account from the sender's Tag.
    /// </summary>
    private Button CreateAccountActionButton(string text, WalletWithdrawAccount account, EventHandler<RoutedEventArgs> handler)
    {
        var button = new Button
        {
            Content = text,
            Tag = account,
            Padding = new Thickness(6, 6),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontSize = 11
        };
        button.Click += handler;
        return button;
    }

    private void OnSelectAccount(object? sender, RoutedEventArgs e)
    {
        // Ignores clicks from anything other than a button tagged with an account.
        if (sender is not Button { Tag: WalletWithdrawAccount account })
            return;

        _selectedWithdrawAccount = account;
        UpdateSelectedWithdrawAccount();
        // The list is closed only after the new selection has been applied through
        // UpdateSelectedWithdrawAccount.
        CloseSecondary();
    }

    private void OnAddAccount(object? sender, RoutedEventArgs e)
    {
        // A null account puts the editor in add mode; OpenAccountEditor picks the title and
        // InitializeAccountEditor picks empty fields from that null.
        OpenAccountEditor(null);
    }

    private void OnEditAccount(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: WalletWithdrawAccount account })
            OpenAccountEditor(account);
    }

    private void OpenAccountEditor(WalletWithdrawAccount? account)
    {
        // Without loaded settings there are no channels or banks to offer, so the editor is not
        // opened at all.
        if (_settings == null)
            return;

        _editingAccount = account;
        // Set before ShowSecondary so that leaving the editor goes back to the account list.
        _secondaryReturnMode = SecondaryMode.Accounts;
        ShowSecondary(SecondaryMode.AccountEditor, account == null ? "添加收款账户" : "编辑收款账户", "请仔细核对收款信息");
        // Runs after ShowSecondary, once _editingAccount is set, because every field it fills
        // depends on that field.
        InitializeAccountEditor();
    }

    private void InitializeAccountEditor()
    {
        // Channels under maintenance are excluded and the rest are ordered by Sort; with null
        // settings both lists fall back to empty collections.
        _editorChannels = _settings?.WithdrawChannels.Where(static item => !item.UnderMaintain)
            .OrderBy(static item => item.Sort).ToList() ?? [];
        // When editing, the account's channel is matched by Code. If that channel is missing or
        // under maintenance, the first available channel is used instead, and with no channels the
        // selection is null.
        _selectedEditorChannel = _editingAccount == null
            ? _editorChannels.FirstOrDefault()
            : _editorChannels.FirstOrDefault(item => string.Equals(item.Code, _editingAccount.Channel, StringComparison.Ordinal))
              ?? _editorChannels.FirstOrDefault();
        // Must follow the channel selection above, because the button refresh at the end of
        // BuildEditorChannels reads _selectedEditorChannel.
        BuildEditorChannels();

        // Banks flagged Common come first, then the rest by Sort.
        _editorBanks = _settings?.WithdrawBanks.Where(static item => !item.UnderMaintain)
            .OrderByDescending(static item => item.Common).ThenBy(static item => item.Sort).ToList() ?? [];
        // Unlike channels there is no fallback when editing: if the account's bank is not in the
        // filtered list, the bank selection stays null.
        _selectedEditorBank = _editingAccount == null ? _editorBanks.FirstOrDefault()
            : _editorBanks.FirstOrDefault(item => string.Equals(item.Code, _editingAccount.BankCode, StringComparison.Ordinal));

        EditorAccountNameBox.Text = _editingAccount?.AccountName ?? string.Empty;
        EditorAccountNoBox.Text = _editingAccount?.AccountNo ?? string.Empty;
        EditorMobileBox.Text = _editingAccount?.Mobile ?? string.Empty;
        EditorBranchNameBox.Text = _editingAccount?.BranchName ?? string.Empty;
        EditorDefaultCheckBox.IsChecked = _editingAccount?.IsDefault ?? false;
        EditorBankSearchBox.Text = string.Empty;
        _editorQrUrl = _editingAccount?.QrUrl ?? string.Empty;
        // Starts with an empty search and passes the editing account's bank code, or null in add
        // mode.
        ApplyBankFilter(string.Empty, _editingAccount?.BankCode);
        ApplyEditorChannelLayout();
        UpdateEditorQrPreview();
        EditorStatusText.Text = string.Empty;
        // Status text is cleared and the save button re-enabled so a previous save attempt's state
        // does not carry over into this session.
        SaveAccountButton.IsEnabled = true;
    }

    private void BuildEditorChannels()
    {
        // The panel and _editorChannelButtons are cleared together so the button list matches
        // exactly the buttons on screen.
        EditorChannelsPanel.Children.Clear();
        _editorChannelButtons.Clear();

        foreach (var channel in _editorChannels)
        {
            var button = new Button
            {
                Tag = channel,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            button.Click += OnEditorChannelClick;

            var border = new Border
            {
                Padding = new Thickness(13, 10),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1)
            };

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("42,*,24"),
                ColumnSpacing = 11
            };
            grid.Children.Add(new WalletPaymentMethodIcon
            {
                Channel = channel.Code,
                Width = 38,
                Height = 38
            });
            var label = new TextBlock
            {
                Text = channel.DisplayName,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 1);
            grid.Children.Add(label);

            // The "selection" tag is how RefreshEditorChannelButtons finds this indicator again
            // inside the grid.
            var indicator = new Border
            {
                Tag = "selection",
                Width = 19,
                Height = 19,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1.5),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(indicator, 2);
            grid.Children.Add(indicator);

            border.Child = grid;
            button.Content = border;
            EditorChannelsPanel.Children.Add(button);
            _editorChannelButtons.Add(button);
        }

        // Applies the current selection styling to the freshly built buttons, which have no
        // background or border colour until then.
        RefreshEditorChannelButtons();
    }

    private void OnEditorChannelClick(object? sender, RoutedEventArgs e)
    {
        // Updates the button visuals first, then ApplyEditorChannelLayout for the newly chosen
        // channel.
        if (sender is Button { Tag: WalletPaymentChannel channel })
        {
            _selectedEditorChannel = channel;
            RefreshEditorChannelButtons();
            ApplyEditorChannelLayout();
        }
    }

    /// <summary>
    /// Restyles every channel button from _selectedEditorChannel by comparing codes ordinally, so
    /// at most the buttons sharing the selected code appear active.
    /// </summary>
    private void RefreshEditorChannelButtons()
    {
        foreach (var button in _editorChannelButtons)
        {
            // Buttons that do not have the Tag and Border content built by BuildEditorChannels are
            // skipped rather than failing.
            if (button.Tag is not WalletPaymentChannel channel || button.Content is not Border border)
                continue;

            var active = string.Equals(channel.Code, _selectedEditorChannel?.Code, StringComparison.Ordinal);
            border.Background = active ? new SolidColorBrush(Color.Parse("#F2F7FF")) : FindBrush("PanelBrush", Brushes.White);
            border.BorderBrush = active ? new SolidColorBrush(Color.Parse("#4B8DF8")) : FindBrush("LineBrush", Brushes.LightGray);

            if (border.Child is not Grid grid)
                continue;

            var indicator = grid.Children.OfType<Border>().FirstOrDefault(item => Equals(item.Tag, "selection"));
            if (indicator == null)
                continue;

            indicator.BorderBrush = active
                ? new SolidColorBrush(Color.Parse("#2F6FED"))
                : new SolidColorBrush(Color.Parse("#C8D0DC"));
            indicator.Background = active ? new SolidColorBrush(Color.Parse("#2F6FED")) : Brushes.Transparent;
            // The active indicator gets a small check-mark path; inactive ones have their child
            // removed, so switching channels moves the check mark.
            indicator.Child = active
                ? new PathIcon
                {
                    Width = 10,
                    Height = 10,
                    Foreground = Brushes.White,
                    Data = Geometry.Parse("M4 8 L7 11 L13 5")
                }
                : null;
        }
    }
}
