/*
 * Runs the wallet pay-password dialogs and holds the static brushes, timing values and lookup
 * tables used across the shell view model. Setting or changing a password goes through a six-digit
 * keypad: each digit is added to _walletPayPasswordInput, and a full input moves a step machine
 * driven by _walletPayPasswordStepIndex, _walletPayPasswordFirstValue and
 * _walletPayPasswordOldValue until _walletService is called. Resetting by SMS uses a separate
 * form: a code request starts a one-second countdown, and a submission validates and trims the
 * fields first. Each server call replaces its flow's CancellationTokenSource and cancels the old
 * one, so the newest request owns the busy flags. After any change to the step state,
 * RefreshWalletPayPasswordState must run so the bindings update.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Realtime;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    private static readonly TimeSpan AIAssistantDrawerAnimationDuration = TimeSpan.FromMilliseconds(180);
    private static readonly TimeSpan BackgroundConversationWarmupDelay = TimeSpan.FromMilliseconds(1800);
    private static readonly TimeSpan BackgroundConversationSpacing = TimeSpan.FromMilliseconds(700);

    /// <summary>
    /// Composer brushes come from ChatAppearanceManager's chrome values and not from a literal
    /// colour.
    /// </summary>
    private static readonly IBrush ComposerTextBrush = ChatAppearanceManager.ChromeInk;
    private static readonly IBrush ComposerCaretBrush = ChatAppearanceManager.ChromeAccent;
    private static readonly IBrush ComposerTransparentBrush = Brushes.Transparent;
    /// <summary>
    /// Connection-status palette: four states (online, offline, retrying, connecting), each with a
    /// dot, capsule, capsule border and text brush. The connecting variants are looked up by
    /// resource key through ClientAppearanceManager.GetBrush together with a hex string. Being
    /// static readonly, each brush is created once and shared by every ShellViewModel instance.
    /// </summary>
    private static readonly IBrush OnlineDotBrush = new SolidColorBrush(Color.Parse("#22C55E"));
    private static readonly IBrush OfflineDotBrush = new SolidColorBrush(Color.Parse("#EF4444"));
    private static readonly IBrush RetryingDotBrush = new SolidColorBrush(Color.Parse("#F59E0B"));
    private static readonly IBrush ConnectingDotBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush OnlineCapsuleBrush = new SolidColorBrush(Color.Parse("#EAFBF1"));
    private static readonly IBrush OfflineCapsuleBrush = new SolidColorBrush(Color.Parse("#FFF1F2"));
    private static readonly IBrush RetryingCapsuleBrush = new SolidColorBrush(Color.Parse("#FFF7ED"));
    private static readonly IBrush ConnectingCapsuleBrush = ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EFF7FF");
    private static readonly IBrush OnlineCapsuleBorderBrush = new SolidColorBrush(Color.Parse("#BBF7D0"));
    private static readonly IBrush OfflineCapsuleBorderBrush = new SolidColorBrush(Color.Parse("#FECACA"));
    private static readonly IBrush RetryingCapsuleBorderBrush = new SolidColorBrush(Color.Parse("#FED7AA"));
    private static readonly IBrush ConnectingCapsuleBorderBrush = ClientAppearanceManager.GetBrush("LineBrush", "#D7E9FF");
    private static readonly IBrush OnlineStatusTextBrush = new SolidColorBrush(Color.Parse("#15803D"));
    private static readonly IBrush OfflineStatusTextBrush = new SolidColorBrush(Color.Parse("#DC2626"));
    private static readonly IBrush RetryingStatusTextBrush = new SolidColorBrush(Color.Parse("#C2410C"));
    private static readonly IBrush ConnectingStatusTextBrush = ClientAppearanceManager.GetBrush("BrandBlueDarkBrush", "#0B63CE");
    /// <summary>
    /// Group-visibility and member-role capsule brushes. Each badge takes one capsule brush and one
    /// text brush.
    /// </summary>
    private static readonly IBrush PublicGroupCapsuleBrush = ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF");
    private static readonly IBrush PublicGroupTextBrush = ClientAppearanceManager.GetBrush("BrandBlueDarkBrush", "#0B63CE");
    private static readonly IBrush PrivateGroupCapsuleBrush = new SolidColorBrush(Color.Parse("#FFF7ED"));
    private static readonly IBrush PrivateGroupTextBrush = new SolidColorBrush(Color.Parse("#C2410C"));
    private static readonly IBrush OwnerRoleCapsuleBrush = new SolidColorBrush(Color.Parse("#FFF7ED"));
    private static readonly IBrush OwnerRoleTextBrush = new SolidColorBrush(Color.Parse("#C2410C"));
    private static readonly IBrush ManagerRoleCapsuleBrush = new SolidColorBrush(Color.Parse("#EEF2FF"));
    private static readonly IBrush ManagerRoleTextBrush = new SolidColorBrush(Color.Parse("#4F46E5"));
    private static readonly IBrush MemberRoleCapsuleBrush = ClientAppearanceManager.GetBrush("SoftPanelBrush", "#F1F5F9");
    private static readonly IBrush MemberRoleTextBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#475569");
    /// <summary>
    /// Candidate property names, all lowercase, checked as a fixed ordered list.
    /// </summary>
    private static readonly string[] TipPreviewPropertyNames =
    {
        "content",
        "text",
        "message",
        "message_content",
        "title",
        "notice",
        "body",
        "summary",
        "reason",
        "desc",
        "description",
    };
    /// <summary>
    /// Container property names checked as a separate, second list from the one above.
    /// </summary>
    private static readonly string[] TipPreviewNestedPropertyNames =
    {
        "data",
        "payload",
        "extra",
        "detail",
    };
    private static readonly TimeSpan PeerDetailDrawerAnimationDuration = TimeSpan.FromMilliseconds(180);
    private static readonly TimeSpan ConversationStateOverrideTtl = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan EndpointReadyTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan EndpointResolveTimeout = TimeSpan.FromSeconds(18);
    /// <summary>
    /// Preset values in ascending order, starting at 0.
    /// </summary>
    private static readonly int[] MessageRatePresets =
    {
        0,
        1,
        3,
        5,
        10,
        20,
        30,
        60,
    };
    /// <summary>
    /// Message type codes allowed for quoting. Every code in the forward list below also appears
    /// here, and 4 and 10 appear only here.
    /// </summary>
    private static readonly int[] QuoteSupportedMessageTypes = { 1, 3, 4, 5, 6, 10, 11 };
    private static readonly int[] ForwardSupportedMessageTypes = { 1, 3, 5, 6, 11 };
    /// <summary>
    /// Allowed reactions, matched with ordinal comparison. The heart entry includes the variation
    /// selector U+FE0F, so a heart sent without that code point does not match.
    /// </summary>
    private static readonly HashSet<string> SupportedMessageReactions = new(StringComparer.Ordinal)
    {
        "👍",
        "❤\uFE0F",
        "😂",
        "😮",
        "😢",
        "🙏",
        "👎",
    };
    /// <summary>
    /// Profile status, points-calendar day and points-amount brushes. Default day fill and border
    /// are transparent, so only signed days and today's border draw a visible fill or outline.
    /// </summary>
    private static readonly IBrush MyProfileNormalCapsuleBrush = new SolidColorBrush(Color.Parse("#EAFBF1"));
    private static readonly IBrush MyProfileNormalTextBrush = new SolidColorBrush(Color.Parse("#15803D"));
    private static readonly IBrush MyProfileWarningCapsuleBrush = new SolidColorBrush(Color.Parse("#FFF1F2"));
    private static readonly IBrush MyProfileWarningTextBrush = new SolidColorBrush(Color.Parse("#DC2626"));
    private static readonly IBrush PointsDaySignedBrush = new SolidColorBrush(Color.Parse("#EF6D1F"));
    private static readonly IBrush PointsDayDefaultBrush = Brushes.Transparent;
    private static readonly IBrush PointsDayBorderBrush = Brushes.Transparent;
    private static readonly IBrush PointsDayTodayBorderBrush = new SolidColorBrush(Color.Parse("#2C71CA"));
    private static readonly IBrush PointsDaySignedTextBrush = Brushes.White;
    private static readonly IBrush PointsDayDefaultTextBrush = ClientAppearanceManager.GetBrush("InkBrush", "#111827");
    private static readonly IBrush PointsDayMutedTextBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#94A3B8");
    private static readonly IBrush PointsDayWeekendTextBrush = new SolidColorBrush(Color.Parse("#2E79C9"));
    private static readonly IBrush PointsPositiveBrush = new SolidColorBrush(Color.Parse("#E46618"));
    private static readonly IBrush PointsPositiveBackgroundBrush = new SolidColorBrush(Color.Parse("#FFF4E6"));
    /// <summary>
    /// Substrings in Chinese and English about friendship, blacklists, group membership, muting and
    /// send permission.
    /// </summary>
    private static readonly string[] ExplicitSendBusinessFailureKeywords =
    {
        "不是好友",
        "非好友",
        "还不是好友",
        "好友关系",
        "好友不存在",
        "请先添加好友",
        "已删除好友",
        "删除好友",
        "被拉黑",
        "拉黑",
        "黑名单",
        "拒收",
        "不在群聊",
        "不在群内",
        "不是群成员",
        "群成员",
        "群聊无效",
        "群不存在",
        "已被禁言",
        "禁言",
        "无法发言",
        "最多发言",
        "发言频率限制",
        "本群已禁止发送链接",
        "没有权限发送",
        "无权限发送",
        "不允许发送",
        "not friend",
        "friend required",
        "blacklist",
        "blocked",
        "not in group",
        "not a group member",
        "muted",
        "permission denied",
        "forbidden",
    };
    /// <summary>
    /// Timing values kept as TimeSpan constants so each one is defined in a single place.
    /// </summary>
    private static readonly TimeSpan SessionDeltaBackgroundPageDelay = TimeSpan.FromMilliseconds(650);
    private static readonly TimeSpan OnlineNotificationFreshWindow = TimeSpan.FromSeconds(24);
    private static readonly TimeSpan OnlineNotificationFutureTolerance = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan StartupUnreadDedupWindow = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Wallet status and pay-password brushes. The step brushes below are chosen by
    /// ResolveWalletPayPasswordStepBrush and ResolveWalletPayPasswordStepForeground.
    /// </summary>
    private static readonly IBrush WalletNormalStatusBackground = new SolidColorBrush(Color.Parse("#EAFBF1"));
    private static readonly IBrush WalletNormalStatusForeground = new SolidColorBrush(Color.Parse("#15803D"));
    private static readonly IBrush WalletFrozenStatusBackground = new SolidColorBrush(Color.Parse("#FFF1F2"));
    private static readonly IBrush WalletFrozenStatusForeground = new SolidColorBrush(Color.Parse("#DC2626"));
    private static readonly IBrush WalletPayPasswordSetBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush WalletPayPasswordUnsetBrush = new SolidColorBrush(Color.Parse("#F97316"));
    private static readonly IBrush WalletStepActiveBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush WalletStepDoneBrush = ClientAppearanceManager.GetBrush("BrandBlueBorderBrush", "#85BDFF");
    private static readonly IBrush WalletStepInactiveBrush = ClientAppearanceManager.GetBrush("LineBrush", "#E5EEF8");
    private static readonly IBrush WalletStepActiveTextBrush = Brushes.White;
    private static readonly IBrush WalletStepInactiveTextBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#94A3B8");

    /// <summary>
    /// Requests an SMS code for the reset form. It does nothing unless
    /// CanSendWalletResetPayPasswordSmsCode is true. It shares _walletPayPasswordResetCts with
    /// SubmitWalletResetPayPasswordAsync, so starting either one cancels an in-flight request of
    /// the other.
    /// </summary>
    private async Task SendWalletResetPayPasswordSmsCodeAsync()
    {
        if (!CanSendWalletResetPayPasswordSmsCode)
        {
            return;
        }

        // The old source is cancelled before it is replaced. Any request still using the old token
        // therefore drops its result and leaves the busy flags to the newer operation.
        _walletPayPasswordResetCts?.Cancel();
        _walletPayPasswordResetCts = new CancellationTokenSource();
        var cancellationToken = _walletPayPasswordResetCts.Token;
        IsWalletResetCodeSending = true;
        WalletResetPayPasswordStatusText = T("正在发送验证码");
        try
        {
            var result = await _walletService.SendPayPasswordResetSmsCodeAsync(_session, cancellationToken);
            // If the dialog was closed while the request was running, no toast or countdown is
            // started.
            if (cancellationToken.IsCancellationRequested || !IsWalletResetPayPasswordDialogOpen)
            {
                return;
            }

            _showToast(T("验证码已发送"));
            WalletResetPayPasswordStatusText = T("验证码已发送，请填写验证码并设置新的支付密码");
            // Falls back to the wallet SMS config's resend interval when the server returns no
            // positive resend interval. The countdown start forces at least one second in any
            // case.
            StartWalletResetCodeCountdown(result.ResendIntervalSeconds > 0 ? result.ResendIntervalSeconds : _walletResetSmsResendIntervalSeconds);
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (ApiRequestException ex)
        {
            WalletResetPayPasswordStatusText = FormatExceptionMessage(ex);
        }
        finally
        {
            // When the token was cancelled, a newer operation or ResetWalletResetPayPasswordForm
            // handles the flags, so the sending flag is not cleared here.
            if (!cancellationToken.IsCancellationRequested)
            {
                IsWalletResetCodeSending = false;
            }
        }
    }

    /// <summary>
    /// Sends the verification code and new password after local validation. On success it closes
    /// the dialog, clears the form and cooldown, and reloads the wallet.
    /// </summary>
    private async Task SubmitWalletResetPayPasswordAsync()
    {
        // Validation writes the trimmed values back into the properties, so the request sends the
        // trimmed code and password.
        if (!ValidateWalletResetPayPasswordForm())
        {
            return;
        }

        _walletPayPasswordResetCts?.Cancel();
        _walletPayPasswordResetCts = new CancellationTokenSource();
        var cancellationToken = _walletPayPasswordResetCts.Token;
        IsWalletResetPayPasswordSubmitting = true;
        WalletResetPayPasswordStatusText = T("正在重置支付密码");
        try
        {
            await _walletService.ResetPayPasswordBySmsAsync(
                _session,
                WalletResetPayPasswordCode,
                WalletResetPayPasswordNewPassword,
                cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            _showToast(T("支付密码已重置"));
            IsWalletResetPayPasswordDialogOpen = false;
            // clearCooldown is true here, so the resend countdown stops and its remaining seconds
            // drop to 0.
            ResetWalletResetPayPasswordForm(clearCooldown: true);
            await LoadWalletAsync(false);
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (ApiRequestException ex)
        {
            WalletResetPayPasswordStatusText = FormatExceptionMessage(ex);
        }
        finally
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                IsWalletResetPayPasswordSubmitting = false;
            }
        }
    }

    /// <summary>
    /// Checks the code, then the new password, then the confirmation, and stops at the first
    /// failure with its message. Example: code " 8812 ", password "123456", confirm "123456 " all
    /// trim cleanly, pass, and are stored trimmed. A password of "12345a" fails the six-digit check
    /// before the match is compared.
    /// </summary>
    private bool ValidateWalletResetPayPasswordForm()
    {
        var verificationCode = WalletResetPayPasswordCode.Trim();
        var newPassword = WalletResetPayPasswordNewPassword.Trim();
        var confirmPassword = WalletResetPayPasswordConfirmPassword.Trim();
        if (string.IsNullOrWhiteSpace(verificationCode))
        {
            WalletResetPayPasswordStatusText = T("请输入短信验证码");
            return false;
        }

        if (!IsSixDigitWalletPayPassword(newPassword))
        {
            WalletResetPayPasswordStatusText = T("请输入6位数字支付密码");
            return false;
        }

        if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
        {
            WalletResetPayPasswordStatusText = T("两次输入的支付密码不一致");
            return false;
        }

        WalletResetPayPasswordCode = verificationCode;
        WalletResetPayPasswordNewPassword = newPassword;
        WalletResetPayPasswordConfirmPassword = confirmPassword;
        return true;
    }

    /// <summary>
    /// Empties the reset fields, restores the intro status text and clears both busy flags. When
    /// clearCooldown is false, a running countdown and its remaining seconds are left as they are.
    /// </summary>
    private void ResetWalletResetPayPasswordForm(bool clearCooldown)
    {
        WalletResetPayPasswordCode = string.Empty;
        WalletResetPayPasswordNewPassword = string.Empty;
        WalletResetPayPasswordConfirmPassword = string.Empty;
        WalletResetPayPasswordStatusText = T("通过短信验证码验证身份后，可重新设置支付密码");
        IsWalletResetCodeSending = false;
        IsWalletResetPayPasswordSubmitting = false;
        if (clearCooldown)
        {
            _walletPayPasswordResetCountdownCts?.Cancel();
            WalletResetCodeCooldownRemaining = 0;
        }
    }

    /// <summary>
    /// Cancels any running countdown loop before starting a new one, so two loops never decrement
    /// the same counter. Math.Max forces at least 1 second: an input of 0 or -5 gives 1. The loop
    /// runs unawaited.
    /// </summary>
    private void StartWalletResetCodeCountdown(int seconds)
    {
        _walletPayPasswordResetCountdownCts?.Cancel();
        _walletPayPasswordResetCountdownCts = new CancellationTokenSource();
        WalletResetCodeCooldownRemaining = Math.Max(1, seconds);
        _ = RunWalletResetCodeCountdownAsync(_walletPayPasswordResetCountdownCts.Token);
    }

    /// <summary>
    /// Decrements the remaining seconds once per second until 0 or until cancelled. Starting from
    /// 60, about 60 ticks bring it to 0 and end the loop.
    /// </summary>
    private async Task RunWalletResetCodeCountdownAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested && WalletResetCodeCooldownRemaining > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Cancellation is checked again on the UI thread. A cancelled loop whose delay
                    // has already finished therefore cannot decrement a value just reset to 0 or
                    // set by a newer countdown.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        WalletResetCodeCooldownRemaining = Math.Max(0, WalletResetCodeCooldownRemaining - 1);
                    }
                });
            }
        }
        catch (TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// char.IsDigit accepts any Unicode decimal digit, so full-width digits pass this check. The
    /// keypad in HandleWalletPayPasswordDigit accepts only ASCII '0' to '9'.
    /// </summary>
    private static bool IsSixDigitWalletPayPassword(string value)
    {
        return value.Length == 6 && value.All(char.IsDigit);
    }

    /// <summary>
    /// Keypad handler. It ignores input while a request is in flight, when the parameter is null,
    /// or when six digits are already entered. The parameter's string form must be exactly one
    /// ASCII digit.
    /// </summary>
    private void HandleWalletPayPasswordDigit(object? parameter)
    {
        if (IsWalletPayPasswordSubmitting || parameter is null || _walletPayPasswordInput.Length >= 6)
        {
            return;
        }

        var digit = parameter.ToString();
        if (digit?.Length != 1 || digit[0] is < '0' or > '9')
        {
            return;
        }

        _walletPayPasswordInput += digit;
        RefreshWalletPayPasswordState();
        // The sixth digit starts the step change without awaiting it, so the keypad handler
        // returns at once.
        if (_walletPayPasswordInput.Length == 6)
        {
            _ = AdvanceWalletPayPasswordStepAsync(_walletPayPasswordInput);
        }
    }

    /// <summary>
    /// Removes the last entered digit with a range slice, for example "1234" becomes "123". It
    /// ignores the request while submitting or when the input is empty.
    /// </summary>
    private void DeleteWalletPayPasswordDigit()
    {
        if (IsWalletPayPasswordSubmitting || string.IsNullOrEmpty(_walletPayPasswordInput))
        {
            return;
        }

        _walletPayPasswordInput = _walletPayPasswordInput[..^1];
        RefreshWalletPayPasswordState();
    }

    /// <summary>
    /// Waits 120 ms, then goes on only if the dialog is still open, no request is running, and the
    /// input still equals what was completed. Example: if the user deletes a digit during the
    /// pause, the input "12345" no longer equals "123456" and nothing advances.
    /// </summary>
    private async Task AdvanceWalletPayPasswordStepAsync(string completedInput)
    {
        await Task.Delay(120);
        if (!IsWalletPayPasswordDialogOpen ||
            IsWalletPayPasswordSubmitting ||
            !string.Equals(completedInput, _walletPayPasswordInput, StringComparison.Ordinal))
        {
            return;
        }

        if (_isWalletPayPasswordChangeMode)
        {
            await AdvanceChangePayPasswordStepAsync(completedInput);
            return;
        }

        await AdvanceSetPayPasswordStepAsync(completedInput);
    }

    /// <summary>
    /// Set flow, two steps. Step 1 stores the first entry and moves to step 2. Step 2 compares the
    /// new entry with the first: a match submits, and a mismatch shows a toast and starts again at
    /// step 1 with the stored value cleared.
    /// </summary>
    private async Task AdvanceSetPayPasswordStepAsync(string completedInput)
    {
        if (_walletPayPasswordStepIndex == 1)
        {
            _walletPayPasswordFirstValue = completedInput;
            _walletPayPasswordInput = string.Empty;
            _walletPayPasswordStepIndex = 2;
            RefreshWalletPayPasswordState();
            return;
        }

        if (!string.Equals(_walletPayPasswordFirstValue, completedInput, StringComparison.Ordinal))
        {
            _showToast(T("两次输入的支付密码不一致"));
            _walletPayPasswordInput = string.Empty;
            _walletPayPasswordFirstValue = string.Empty;
            _walletPayPasswordStepIndex = 1;
            RefreshWalletPayPasswordState();
            return;
        }

        await SubmitSetPayPasswordAsync(completedInput);
    }

    /// <summary>
    /// Change flow, three steps. Step 1 checks the old password on the server. Step 2 rejects a new
    /// password equal to the old one and stays on step 2. Step 3 must repeat the step-2 entry, and
    /// a mismatch returns to step 2 while keeping the verified old password.
    /// </summary>
    private async Task AdvanceChangePayPasswordStepAsync(string completedInput)
    {
        if (_walletPayPasswordStepIndex == 1)
        {
            await VerifyOldPayPasswordAndAdvanceAsync(completedInput);
            return;
        }

        if (_walletPayPasswordStepIndex == 2)
        {
            if (string.Equals(_walletPayPasswordOldValue, completedInput, StringComparison.Ordinal))
            {
                _showToast(T("新旧支付密码不能相同"));
                _walletPayPasswordInput = string.Empty;
                RefreshWalletPayPasswordState();
                return;
            }

            _walletPayPasswordFirstValue = completedInput;
            _walletPayPasswordInput = string.Empty;
            _walletPayPasswordStepIndex = 3;
            RefreshWalletPayPasswordState();
            return;
        }

        if (!string.Equals(_walletPayPasswordFirstValue, completedInput, StringComparison.Ordinal))
        {
            _showToast(T("两次输入的新支付密码不一致"));
            _walletPayPasswordInput = string.Empty;
            _walletPayPasswordStepIndex = 2;
            _walletPayPasswordFirstValue = string.Empty;
            RefreshWalletPayPasswordState();
            return;
        }

        // The stored old value was set only after VerifyOldPayPasswordAndAdvanceAsync succeeded.
        await SubmitChangePayPasswordAsync(_walletPayPasswordOldValue, completedInput);
    }

    /// <summary>
    /// Verifies the old password with the server before the new one is entered. This uses
    /// _walletPayPasswordCts, which SubmitSetPayPasswordAsync and SubmitChangePayPasswordAsync also
    /// replace. On success it stores the old value and moves to step 2. On an API error it shows
    /// the server message and returns to step 1.
    /// </summary>
    private async Task VerifyOldPayPasswordAndAdvanceAsync(string oldPayPassword)
    {
        _walletPayPasswordCts?.Cancel();
        _walletPayPasswordCts = new CancellationTokenSource();
        var cancellationToken = _walletPayPasswordCts.Token;
        IsWalletPayPasswordSubmitting = true;
        try
        {
            await _walletService.VerifyPayPasswordAsync(_session, oldPayPassword, cancellationToken);
            // A result that arrives after the dialog closed or after a newer request started does
            // not change the step state.
            if (!IsWalletPayPasswordDialogOpen || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            _walletPayPasswordOldValue = oldPayPassword;
            _walletPayPasswordInput = string.Empty;
            _walletPayPasswordStepIndex = 2;
            RefreshWalletPayPasswordState();
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (ApiRequestException ex)
        {
            _showToast(ex.Message);
            _walletPayPasswordInput = string.Empty;
            _walletPayPasswordOldValue = string.Empty;
            _walletPayPasswordStepIndex = 1;
            RefreshWalletPayPasswordState();
        }
        finally
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                IsWalletPayPasswordSubmitting = false;
            }
        }
    }

    /// <summary>
    /// Sends the confirmed new password. Success closes the dialog and reloads the wallet. An API
    /// error shows its message and restarts the keypad at step 1 through
    /// ResetWalletPayPasswordInputAfterFailure.
    /// </summary>
    private async Task SubmitSetPayPasswordAsync(string payPassword)
    {
        _walletPayPasswordCts?.Cancel();
        _walletPayPasswordCts = new CancellationTokenSource();
        var cancellationToken = _walletPayPasswordCts.Token;
        IsWalletPayPasswordSubmitting = true;
        try
        {
            await _walletService.SetPayPasswordAsync(_session, payPassword, cancellationToken);
            _showToast(T("支付密码已设置"));
            IsWalletPayPasswordDialogOpen = false;
            await LoadWalletAsync(false);
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (ApiRequestException ex)
        {
            _showToast(ex.Message);
            ResetWalletPayPasswordInputAfterFailure();
        }
        finally
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                IsWalletPayPasswordSubmitting = false;
            }
        }
    }

    /// <summary>
    /// Sends the verified old password and the confirmed new one. An API error clears the stored
    /// old value too, so the user has to verify the old password again from step 1.
    /// </summary>
    private async Task SubmitChangePayPasswordAsync(string oldPayPassword, string newPayPassword)
    {
        _walletPayPasswordCts?.Cancel();
        _walletPayPasswordCts = new CancellationTokenSource();
        var cancellationToken = _walletPayPasswordCts.Token;
        IsWalletPayPasswordSubmitting = true;
        try
        {
            await _walletService.ChangePayPasswordAsync(_session, oldPayPassword, newPayPassword, cancellationToken);
            _showToast(T("支付密码已修改"));
            IsWalletPayPasswordDialogOpen = false;
            await LoadWalletAsync(false);
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (ApiRequestException ex)
        {
            _showToast(ex.Message);
            ResetWalletPayPasswordInputAfterFailure();
        }
        finally
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                IsWalletPayPasswordSubmitting = false;
            }
        }
    }

    /// <summary>
    /// Clears the entered digits and both stored values, and returns to step 1.
    /// </summary>
    private void ResetWalletPayPasswordInputAfterFailure()
    {
        _walletPayPasswordInput = string.Empty;
        _walletPayPasswordOldValue = string.Empty;
        _walletPayPasswordFirstValue = string.Empty;
        _walletPayPasswordStepIndex = 1;
        RefreshWalletPayPasswordState();
    }

    /// <summary>
    /// Raises change notifications for the titles, step visuals, the six digit masks and the
    /// keyboard state, all of which depend on the input and step fields. It then asks the digit and
    /// delete commands to re-check whether they can run.
    /// </summary>
    private void RefreshWalletPayPasswordState()
    {
        OnPropertyChanged(nameof(WalletPayPasswordDialogTitle));
        OnPropertyChanged(nameof(WalletPayPasswordDialogSubtitle));
        OnPropertyChanged(nameof(WalletPayPasswordStepText));
        OnPropertyChanged(nameof(WalletPayPasswordStepTotal));
        OnPropertyChanged(nameof(WalletPayPasswordStepName));
        OnPropertyChanged(nameof(IsWalletPayPasswordStep3Visible));
        OnPropertyChanged(nameof(WalletPayPasswordStep1Brush));
        OnPropertyChanged(nameof(WalletPayPasswordStep2Brush));
        OnPropertyChanged(nameof(WalletPayPasswordStep3Brush));
        OnPropertyChanged(nameof(WalletPayPasswordStep1Foreground));
        OnPropertyChanged(nameof(WalletPayPasswordStep2Foreground));
        OnPropertyChanged(nameof(WalletPayPasswordStep3Foreground));
        OnPropertyChanged(nameof(WalletPayPasswordStep1Scale));
        OnPropertyChanged(nameof(WalletPayPasswordStep2Scale));
        OnPropertyChanged(nameof(WalletPayPasswordStep3Scale));
        OnPropertyChanged(nameof(WalletPayPasswordMask1));
        OnPropertyChanged(nameof(WalletPayPasswordMask2));
        OnPropertyChanged(nameof(WalletPayPasswordMask3));
        OnPropertyChanged(nameof(WalletPayPasswordMask4));
        OnPropertyChanged(nameof(WalletPayPasswordMask5));
        OnPropertyChanged(nameof(WalletPayPasswordMask6));
        OnPropertyChanged(nameof(IsWalletPayPasswordKeyboardEnabled));
        WalletPayPasswordDigitCommand?.NotifyCanExecuteChanged();
        WalletPayPasswordDeleteCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Notifies bindings that depend on the reset dialog's open state, busy flags and cooldown, and
    /// re-checks the three reset commands.
    /// </summary>
    private void RefreshWalletResetPayPasswordState()
    {
        OnPropertyChanged(nameof(IsWalletResetPayPasswordDialogOpen));
        OnPropertyChanged(nameof(IsWalletResetPayPasswordFormEnabled));
        OnPropertyChanged(nameof(CanSendWalletResetPayPasswordSmsCode));
        OnPropertyChanged(nameof(CanSubmitWalletResetPayPassword));
        OnPropertyChanged(nameof(WalletResetPayPasswordCodeButtonText));
        OnPropertyChanged(nameof(WalletResetPayPasswordSubmitText));
        CloseWalletResetPayPasswordDialogCommand?.NotifyCanExecuteChanged();
        SendWalletResetPayPasswordSmsCodeCommand?.NotifyCanExecuteChanged();
        SubmitWalletResetPayPasswordCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A step before the current index is drawn as done, the current step as active, and a later
    /// step as inactive. With index 2: step 1 is done, step 2 is active, step 3 is inactive.
    /// </summary>
    private IBrush ResolveWalletPayPasswordStepBrush(int step)
    {
        if (step == _walletPayPasswordStepIndex)
        {
            return WalletStepActiveBrush;
        }

        return step < _walletPayPasswordStepIndex
            ? WalletStepDoneBrush
            : WalletStepInactiveBrush;
    }

    /// <summary>
    /// Steps up to and including the current index use the active text brush, and later steps use
    /// the muted one. With index 1, only step 1 gets the active text brush.
    /// </summary>
    private IBrush ResolveWalletPayPasswordStepForeground(int step)
    {
        return step <= _walletPayPasswordStepIndex
            ? WalletStepActiveTextBrush
            : WalletStepInactiveTextBrush;
    }

    /// <summary>
    /// A blank amount becomes "0.00". A value that parses with invariant culture is reformatted to
    /// two decimals without grouping, for example "1,234.5" gives "¥1234.50". An unparseable string
    /// is shown trimmed as it is, for example "abc" gives "¥abc".
    /// </summary>
    private static string FormatWalletCurrency(string amount)
    {
        var value = string.IsNullOrWhiteSpace(amount) ? "0.00" : amount.Trim();
        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
        {
            value = parsed.ToString("0.00", CultureInfo.InvariantCulture);
        }

        return $"¥{value}";
    }

    /// <summary>
    /// Converts to local time and leaves out the year when it matches the current local year.
    /// Example: a time this year shows as "03-15 09:30", and one from another year as "2022-03-15
    /// 09:30".
    /// </summary>
    private static string FormatWalletDateTime(DateTimeOffset time)
    {
        var localTime = time.ToLocalTime();
        return localTime.Year == DateTimeOffset.Now.Year
            ? localTime.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture)
            : localTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    private void ClearOlderMessagesLoading()
    {
        IsOlderMessagesLoading = false;
    }

    /// <summary>
    /// Resolving, switching and changing the endpoint all use the same rule: each is blocked while
    /// any of the three endpoint operations is running.
    /// </summary>
    private bool CanResolveEndpoint()
    {
        return !IsResolvingEndpoint && !IsSwitchingEndpoint && !IsAutoSwitchingEndpoint;
    }

    private bool CanSwitchEndpoint()
    {
        return !IsResolvingEndpoint && !IsSwitchingEndpoint && !IsAutoSwitchingEndpoint;
    }

    private bool CanChangeEndpoint()
    {
        return !IsResolvingEndpoint && !IsSwitchingEndpoint && !IsAutoSwitchingEndpoint;
    }

    /// <summary>
    /// Endpoint node actions are allowed only while no node operation is busy.
    /// </summary>
    private bool CanUseEndpointNode()
    {
        return !IsEndpointNodeBusy;
    }
}
