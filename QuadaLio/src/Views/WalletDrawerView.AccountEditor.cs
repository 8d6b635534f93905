/*
 * Drives the withdrawal-account editor and the secondary drawer that hosts it, inside the wallet
 * drawer. The editor shows or hides fields for the chosen channel and filters the bank list. It
 * uploads a payment QR image and validates input before saving. The busy state is held in _busy
 * and the save button, and both are set and cleared through SetEditorBusy. Secondary-drawer
 * navigation uses _secondaryMode and _secondaryReturnMode to decide whether Back returns to the
 * history list, returns to the accounts list, or closes the drawer. Helpers also turn recharge and
 * withdraw orders into display rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Security;
using QuadaLio.Infrastructure.Wallet;
using AvaStyles = global::Avalonia.Styling.Styles;
using AvaBrushes = global::Avalonia.Media.Brushes;
using AvaColor = global::Avalonia.Media.Color;

namespace QuadaLio.Views
{
    public partial class WalletDrawerView : UserControl
    {
        private void ApplyEditorChannelLayout()
        {
            // With no channel selected the code is empty, so the mobile and bank panels hide while
            // the account-number panel shows with the non-bank watermark. For example, "alipay"
            // shows only the account number, and "bank_card" shows the account number and bank
            // panels.
            var code = _selectedEditorChannel?.Code ?? string.Empty;
            EditorMobilePanel.IsVisible = code == "wechat";
            EditorBankPanel.IsVisible = code == "bank_card";
            EditorAccountNoPanel.IsVisible = code != "wechat";
            EditorAccountNoBox.Watermark = code == "bank_card" ? "银行卡号" : "手机号或支付宝账号";
        }

        private void OnBankSearchChanged(object? sender, TextChangedEventArgs e)
        {
            // The current bank code is passed along so the selection survives filtering when that
            // bank is still in the results.
            ApplyBankFilter(EditorBankSearchBox.Text ?? string.Empty, _selectedEditorBank?.Code);
        }

        private void ApplyBankFilter(string query, string? preferredCode)
        {
            // A blank or whitespace-only query keeps every bank; otherwise a bank matches on a
            // case-insensitive substring of its DisplayName.
            var normalized = query.Trim();
            var options = _editorBanks
                .Where(bank => normalized.Length == 0 ||
                               bank.DisplayName.Contains(normalized, StringComparison.OrdinalIgnoreCase))
                .Select(bank => new WalletDrawerBankOption(bank, ResolveResourceUrl(bank.LogoUrl)))
                .ToList();
            EditorBankBox.ItemsSource = options;
            var selectedIndex = !string.IsNullOrWhiteSpace(preferredCode)
                ? options.FindIndex(option => string.Equals(option.Bank.Code, preferredCode, StringComparison.Ordinal))
                : -1;
            // If the preferred bank is in the filtered list, its index is used; otherwise the
            // first option is selected, and -1 is used for an empty list. For example, a query
            // that filters out the preferred bank selects index 0.
            EditorBankBox.SelectedIndex = selectedIndex >= 0 ? selectedIndex : options.Count > 0 ? 0 : -1;
        }

        private void OnBankSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // A cleared selection, or an item that is not a bank option, sets the bank to null.
            _selectedEditorBank = (EditorBankBox.SelectedItem as WalletDrawerBankOption)?.Bank;
        }

        private async void OnPickQrImage(object? sender, RoutedEventArgs e)
        {
            var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
            // Ignores the click while another operation is busy or when the upload service,
            // session or storage provider is unavailable.
            if (_busy || _mediaUploadService is null || _session is null || provider is null)
            {
                return;
            }

            var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "选择微信收款二维码",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("图片")
                    {
                        Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.webp", "*.bmp" },
                        AppleUniformTypeIdentifiers = new[] { "public.image" },
                        MimeTypes = new[] { "image/*" }
                    }
                }
            });
            // Only the first file is used. A cancelled picker or a file with no local path ends
            // here without changing busy state.
            var localPath = files.FirstOrDefault()?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(localPath))
            {
                return;
            }

            // Busy is set before the upload starts, which disables saving and lets the progress
            // callback write into the label.
            SetEditorBusy(true, "正在上传收款二维码...");
            try
            {
                // Progress is a fraction from 0 to 1 and is clamped to a whole percent, so 0.456
                // shows "45%" or "46%" depending on rounding.
                // A report that arrives after the upload ended (busy cleared) leaves the result label.
                var progress = new Progress<double>(value =>
                {
                    if (_busy)
                        EditorQrUploadText.Text = $"正在上传 {Math.Clamp(value * 100d, 0d, 100d):0}%";
                });
                var upload = await _mediaUploadService.UploadImageAsync(_session, localPath, progress, DrawerToken, "payment");
                // The QR URL is replaced only after a successful upload, so a failed upload keeps
                // any earlier image.
                _editorQrUrl = ResolveResourceUrl(upload.DisplayUrl);
                UpdateEditorQrPreview();
                EditorStatusText.Text = string.Empty;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The failure message replaces the uploading status; cancellation is swallowed
                // without a message.
                EditorStatusText.Text = ex.Message;
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Runs on success, failure and cancellation; with no status argument it leaves the
                // status text unchanged.
                SetEditorBusy(false);
            }
        }

        private void UpdateEditorQrPreview()
        {
            {
                // A blank URL hides the preview, and the label switches between the not-uploaded
                // and re-select wording.
                EditorQrPreview.IsVisible = !string.IsNullOrWhiteSpace(_editorQrUrl);
                EditorQrPreview.ImageUrl = _editorQrUrl;
                EditorQrUploadText.Text = string.IsNullOrWhiteSpace(_editorQrUrl) ? "未上传" : "已上传，可重新选择";
            }
        }

        private void OnCancelAccountEdit(object? sender, RoutedEventArgs e)
        {
            // Clearing the return mode means Back from the accounts list falls through to closing
            // the drawer.
            _secondaryReturnMode = WalletDrawerView.SecondaryMode.None;
            ShowSecondary(WalletDrawerView.SecondaryMode.Accounts, "收款账户", "账户资料会同步至所有登录设备");
        }

        private static string ValidateAccountInput(WalletWithdrawAccountInput input)
        {
            // The name is checked for every channel first, and only the first failing rule's
            // message is returned; an empty string means valid. The bank-card checks run in order:
            // number length, then bank, then branch. For example, a 9-character card number
            // reports the number error even when no bank is chosen. Unknown channels need only a
            // name.
            if (string.IsNullOrWhiteSpace(input.AccountName))
            {
                return "请输入收款人姓名";
            }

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

        private void SetEditorBusy(bool busy, string? status = null)
        {
            _busy = busy;
            SaveAccountButton.IsEnabled = !busy;
            // A null or blank status keeps the current message, which lets callers change only the
            // busy flag.
            if (!string.IsNullOrWhiteSpace(status))
            {
                EditorStatusText.Text = status;
            }
        }

        private void ShowSecondary(WalletDrawerView.SecondaryMode mode, string title, string subtitle)
        {
            // Visibility is read before it is forced on, so the slide-in runs only when the drawer
            // was closed.
            var wasHidden = !SecondaryDrawer.IsVisible;
            _secondaryMode = mode;
            SecondaryTitleText.Text = title;
            SecondarySubtitleText.Text = subtitle;
            HistoryPanel.IsVisible = mode == WalletDrawerView.SecondaryMode.History;
            OrderDetailPanel.IsVisible = mode == WalletDrawerView.SecondaryMode.OrderDetail;
            AccountsPanel.IsVisible = mode == WalletDrawerView.SecondaryMode.Accounts;
            AccountEditorPanel.IsVisible = mode == WalletDrawerView.SecondaryMode.AccountEditor;
            SecondaryBackdrop.IsVisible = true;
            SecondaryDrawer.IsVisible = true;

            if (wasHidden)
            {
                // The drawer starts one drawer width off-screen, and X is reset to 0 at Loaded
                // priority so the offset is applied before the move back. Switching panels while
                // already open just snaps to 0.
                SecondaryDrawerMotion.X = SecondaryDrawerWidth;
                Dispatcher.UIThread.Post(() => SecondaryDrawerMotion.X = 0, DispatcherPriority.Loaded);
            }
            else
            {
                SecondaryDrawerMotion.X = 0;
            }
        }

        private async void CloseSecondary()
        {
            if (!SecondaryDrawer.IsVisible)
            {
                return;
            }

            // Moves the drawer off-screen, then waits 205 ms before hiding it and resetting both
            // modes.
            SecondaryDrawerMotion.X = SecondaryDrawerWidth;
            await Task.Delay(205);
            SecondaryDrawer.IsVisible = false;
            SecondaryBackdrop.IsVisible = false;
            _secondaryMode = WalletDrawerView.SecondaryMode.None;
            _secondaryReturnMode = WalletDrawerView.SecondaryMode.None;
        }

        private void OnSecondaryBack(object? sender, RoutedEventArgs e)
        {
            // Order detail, or any view whose return target is History, goes back to the history
            // list titled for recharge or withdraw. This check precedes the accounts check.
            if (_secondaryMode == WalletDrawerView.SecondaryMode.OrderDetail ||
                _secondaryReturnMode == WalletDrawerView.SecondaryMode.History)
            {
                _secondaryReturnMode = WalletDrawerView.SecondaryMode.None;
                ShowSecondary(WalletDrawerView.SecondaryMode.History,
                    _secondaryIsRecharge ? "充值记录" : "提现记录", "点击订单可查看完整详情");
                return;
            }

            // The editor, or any view whose return target is Accounts, goes back to the accounts
            // list.
            if (_secondaryMode == WalletDrawerView.SecondaryMode.AccountEditor ||
                _secondaryReturnMode == WalletDrawerView.SecondaryMode.Accounts)
            {
                _secondaryReturnMode = WalletDrawerView.SecondaryMode.None;
                ShowSecondary(WalletDrawerView.SecondaryMode.Accounts, "收款账户", "账户资料会同步至所有登录设备");
                return;
            }

            // CloseSecondary is async void and not awaited, so this returns before the drawer is
            // hidden.
            CloseSecondary();
        }

        private static WalletDrawerView.WalletDrawerOrderRow CreateRechargeRow(WalletRechargeOrder order)
        {
            var display = WalletOrderStatus.ResolveRecharge(order);
            // Recharge rows carry no logo; a blank channel name falls back to the name resolved
            // from the channel code.
            return new WalletDrawerView.WalletDrawerOrderRow(order.Id, order.Channel, string.Empty,
                string.IsNullOrWhiteSpace(order.ChannelName)
                    ? WalletOrderStatus.ResolveChannelName(order.Channel)
                    : order.ChannelName,
                order.Amount, display, order.OrderNo, order.CreatedAt);
        }

        private WalletDrawerView.WalletDrawerOrderRow CreateWithdrawRow(WalletWithdrawOrder order)
        {
            var display = WalletOrderStatus.ResolveWithdraw(order);
            return new WalletDrawerView.WalletDrawerOrderRow(order.Id, order.Channel,
                ResolveResourceUrl(order.BankLogoUrl),
                FirstNonEmpty(new[] { order.BankName, order.ChannelName, WalletOrderStatus.ResolveChannelName(order.Channel) }),
                order.Amount, display, order.OrderNo, order.CreatedAt);
        }

        private static string FormatTime(DateTimeOffset? value)
        {
            // A null time gives an empty string; other values are converted to local time and
            // shown with a 24-hour clock.
            return value?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty;
        }

        /// <summary>
        /// Six fallback recharge amounts, kept as two-decimal strings.
        /// </summary>
        private static readonly IReadOnlyList<string> DefaultRechargePresets =
            new[] { "10.00", "20.00", "50.00", "100.00", "200.00", "500.00" };

        /// <summary>
        /// Exact, case-sensitive code matches against the account being edited, for the channel and
        /// the bank respectively.
        /// </summary>
        private bool IsEditingChannel(WalletPaymentChannel item) =>
            string.Equals(item.Code, _editingAccount.Channel, StringComparison.Ordinal);
        private bool IsEditingBank(WalletWithdrawBank item) =>
            string.Equals(item.Code, _editingAccount.BankCode, StringComparison.Ordinal);
    }
}
