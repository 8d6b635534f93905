/*
 * Edits one withdrawal account. It builds a form from the payment settings' channels and banks and
 * shows only the fields the selected channel needs. It can upload a QR image, then validates and
 * creates or updates the account through the wallet service, closing with true on save or false on
 * cancel. The form is filled only from the Opened handler that the full constructor attaches, so
 * the parameterless constructor gives a form that never fills and whose pick and save handlers
 * return at once. The _busy flag guards upload and save against overlapping runs, and _qrUrl
 * carries the image address from upload to preview to the saved input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using QuadaLio.Controls;

namespace QuadaLio.Views
{
    public partial class WalletWithdrawAccountEditWindow : Window
    {
        private readonly Infrastructure.Wallet.WalletService? _service;
        private readonly Infrastructure.Media.MediaUploadService? _mediaUploadService;
        private readonly Infrastructure.Auth.LoginSession? _session;
        private readonly Infrastructure.Wallet.WalletPaymentSettings? _settings;
        /// <summary>
        /// A null account means add mode; otherwise its values prefill the form and saving updates
        /// the account by its Id.
        /// </summary>
        private readonly Infrastructure.Wallet.WalletWithdrawAccount? _account;
        /// <summary>
        /// Kept in the same order as ChannelBox items, so a combo box index maps straight to a
        /// channel in SelectedChannel.
        /// </summary>
        private List<Infrastructure.Wallet.WalletPaymentChannel> _channels = new();
        private List<Infrastructure.Wallet.WalletWithdrawBank> _banks = new();
        private bool _busy;
        private string _qrUrl = string.Empty;

        public WalletWithdrawAccountEditWindow()
        {
            InitializeComponent();
        }

        public WalletWithdrawAccountEditWindow(
            Infrastructure.Wallet.WalletService service,
            Infrastructure.Media.MediaUploadService mediaUploadService,
            Infrastructure.Auth.LoginSession session,
            Infrastructure.Wallet.WalletPaymentSettings settings,
            Infrastructure.Wallet.WalletWithdrawAccount? account) : this()
        {
            _service = service;
            _mediaUploadService = mediaUploadService;
            _session = session;
            _settings = settings;
            _account = account;
            // Filling waits until the window opens, after the services above are stored.
            Opened += (_, _) => InitializeForm();
        }

        private void InitializeForm()
        {
            if (_settings is null) return;
            TitleText.Text = _account is null ? "添加收款账户" : "编辑收款账户";
            _channels = _settings.WithdrawChannels.OrderBy(channel => channel.Sort).ToList();
            ChannelBox.ItemsSource = _channels.Select(channel => channel.DisplayName).ToList();
            // Matches the account's channel code ordinally; an unknown code gives -1, and the next
            // line falls back to the first channel.
            var channelIndex = _account is null ? 0 : _channels.FindIndex(channel => string.Equals(channel.Code, _account.Channel, StringComparison.Ordinal));
            ChannelBox.SelectedIndex = channelIndex >= 0 ? channelIndex : 0;
            // Ordered by Common descending, then by Sort.
            _banks = _settings.WithdrawBanks.OrderByDescending(bank => bank.Common).ThenBy(bank => bank.Sort).ToList();
            // An empty query lists every bank, and the account's bank code, when present, is
            // preselected.
            ApplyBankFilter(string.Empty, _account?.BankCode);
            if (_account is not null)
            {
                AccountNameBox.Text = _account.AccountName;
                AccountNoBox.Text = _account.AccountNo;
                MobileBox.Text = _account.Mobile;
                BranchNameBox.Text = _account.BranchName;
                DefaultCheckBox.IsChecked = _account.IsDefault;
                _qrUrl = _account.QrUrl;
                UpdateQrPreview();
            }
            // Runs after all fields are set, so the panels match the final channel selection for
            // both new and existing accounts.
            ApplyChannelLayout();
        }

        private void OnChannelChanged(object? sender, SelectionChangedEventArgs e)
        {
            ApplyChannelLayout();
        }

        private void ApplyChannelLayout()
        {
            var channel = SelectedChannel()?.Code ?? string.Empty;
            // wechat shows the mobile field and hides the account number. bank_card shows the bank
            // panel. Any other code, including empty when nothing is selected, shows the account
            // number with the Alipay wording.
            MobilePanel.IsVisible = channel == "wechat";
            BankPanel.IsVisible = channel == "bank_card";
            AccountNoPanel.IsVisible = channel is not "wechat";
            AccountNoLabel.Text = channel == "bank_card" ? "银行卡号" : "支付宝收款账户";
            AccountNoBox.Watermark = channel == "bank_card" ? "请输入银行卡号" : "手机号或支付宝账号";
        }

        private void OnBankSearchChanged(object? sender, TextChangedEventArgs e)
        {
            // Passing the current bank code keeps that selection when it still appears in the
            // filtered list.
            var selectedCode = (BankBox.SelectedItem as WalletBankOption)?.Bank.Code;
            ApplyBankFilter(BankSearchBox.Text ?? string.Empty, selectedCode);
        }

        private void ApplyBankFilter(string query, string? preferredCode)
        {
            var normalized = query.Trim();
            var options = _banks
                .Where(bank => normalized.Length == 0 || bank.DisplayName.Contains(normalized, StringComparison.OrdinalIgnoreCase))
                .Select(bank => new WalletBankOption(bank))
                .ToList();
            BankBox.ItemsSource = options;
            // Example: if the preferred code is absent from the filtered results, the index is -1
            // and the first option is selected; an empty result list leaves no selection.
            var selectedIndex = string.IsNullOrWhiteSpace(preferredCode)
                ? -1
                : options.FindIndex(option => string.Equals(option.Bank.Code, preferredCode, StringComparison.Ordinal));
            BankBox.SelectedIndex = selectedIndex >= 0 ? selectedIndex : options.Count > 0 ? 0 : -1;
        }

        private async void OnPickQrImage(object? sender, RoutedEventArgs e)
        {
            if (_busy || _mediaUploadService is null || _session is null || StorageProvider is null) return;
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "选择微信收款二维码",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("图片")
                    {
                        Patterns = ["*.jpg", "*.jpeg", "*.png", "*.webp", "*.bmp"],
                        AppleUniformTypeIdentifiers = ["public.image"],
                        MimeTypes = ["image/*"]
                    }
                ]
            });
            // Cancelling, or a pick with no local path, ends here before any busy state is set.
            var path = files.FirstOrDefault()?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path)) return;
            SetBusy(true, "正在上传收款二维码...");
            try
            {
                // The value is treated as a fraction, so 0.456 shows as 46%; values outside 0 to 1
                // are clamped.
                var progress = new Progress<double>(value => QrUploadText.Text = $"正在上传 {Math.Clamp(value * 100d, 0d, 100d):0}%");
                var upload = await _mediaUploadService.UploadImageAsync(_session, path, progress, scene: "payment");
                // The upload's display URL may be relative, so it is joined to the session's
                // static base.
                _qrUrl = ResolveResourceUrl(upload.DisplayUrl);
                UpdateQrPreview();
                StatusText.Text = string.Empty;
            }
            catch (Exception ex)
            {
                // On failure the earlier _qrUrl and preview stay as they were.
                StatusText.Text = ex.Message;
            }
            finally
            {
                // Runs on success and failure alike, so the save button is re-enabled.
                SetBusy(false);
            }
        }

        private void UpdateQrPreview()
        {
            QrPreview.IsVisible = !string.IsNullOrWhiteSpace(_qrUrl);
            QrPreview.ImageUrl = _qrUrl;
            // Shows whether an image is set, for both prefilled and freshly uploaded URLs.
            QrUploadText.Text = string.IsNullOrWhiteSpace(_qrUrl) ? "未上传" : "已上传，可重新选择";
        }

        private async void OnSave(object? sender, RoutedEventArgs e)
        {
            if (_busy || _service is null || _session is null) return;
            var channel = SelectedChannel();
            if (channel is null)
            {
                StatusText.Text = "请选择收款方式";
                return;
            }
            // Every field is read whatever the channel, so text left in hidden fields is sent too;
            // validation checks only the fields of the chosen channel.
            var input = new Infrastructure.Wallet.WalletWithdrawAccountInput
            {
                Channel = channel.Code,
                AccountName = AccountNameBox.Text?.Trim() ?? string.Empty,
                AccountNo = AccountNoBox.Text?.Trim() ?? string.Empty,
                Mobile = MobileBox.Text?.Trim() ?? string.Empty,
                QrUrl = _qrUrl,
                BankCode = (BankBox.SelectedItem as WalletBankOption)?.Bank.Code ?? string.Empty,
                BranchName = BranchNameBox.Text?.Trim() ?? string.Empty,
                IsDefault = DefaultCheckBox.IsChecked == true
            };
            // An empty result means the input passed.
            var validation = ValidateInput(input);
            if (!string.IsNullOrWhiteSpace(validation))
            {
                StatusText.Text = validation;
                return;
            }
            SetBusy(true, "正在保存收款账户...");
            try
            {
                if (_account is null)
                {
                    await _service.CreateWithdrawAccountAsync(_session, input);
                }
                else
                {
                    await _service.UpdateWithdrawAccountAsync(_session, _account.Id, input);
                }
                // Closes only after the service call succeeds; on an error the window stays open
                // and shows the message.
                Close(true);
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.Message;
            }
            finally
            {
                SetBusy(false);
            }
        }

        private Infrastructure.Wallet.WalletPaymentChannel? SelectedChannel()
        {
            var index = ChannelBox.SelectedIndex;
            // Guards both -1 (no selection) and an index beyond the channel list.
            return index >= 0 && index < _channels.Count ? _channels[index] : null;
        }

        private static string ValidateInput(Infrastructure.Wallet.WalletWithdrawAccountInput input)
        {
            if (string.IsNullOrWhiteSpace(input.AccountName)) return "请输入收款人姓名";
            // The first matching arm wins. For bank_card the number length, then the bank, then
            // the branch are checked. Channels other than the three listed pass with just a name.
            return input.Channel switch
            {
                "alipay" when input.AccountNo.Length < 3 => "请输入正确的支付宝收款账户",
                "wechat" when input.Mobile.Length < 6 => "请输入正确的微信收款手机号",
                "bank_card" when input.AccountNo.Length < 10 => "请输入正确的银行卡号",
                "bank_card" when string.IsNullOrWhiteSpace(input.BankCode) => "请选择银行",
                "bank_card" when string.IsNullOrWhiteSpace(input.BranchName) => "请输入开户行",
                _ => string.Empty
            };
        }

        private string ResolveResourceUrl(string value)
        {
            // A leading slash is checked first because such paths can parse as absolute file URIs
            // on some platforms. Example: with base "B/", "/img/a.png" becomes "B/img/a.png"; with
            // no session the result is "/img/a.png".
            if (!value.StartsWith("/", StringComparison.Ordinal) && Uri.TryCreate(value, UriKind.Absolute, out _)) return value;
            return (_session?.StaticBaseUrl ?? string.Empty).TrimEnd('/') + "/" + value.TrimStart('/');
        }

        private void SetBusy(bool busy, string? status = null)
        {
            _busy = busy;
            SaveButton.IsEnabled = !busy;
            // A null or blank status leaves StatusText unchanged, so clearing busy keeps any error
            // or cleared text set just before.
            if (!string.IsNullOrWhiteSpace(status)) StatusText.Text = status;
        }

        private void OnCancel(object? sender, RoutedEventArgs e)
        {
            // The false result tells the caller nothing was saved.
            Close(false);
        }
    }
}
