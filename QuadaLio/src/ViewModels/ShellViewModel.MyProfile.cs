/*
 * Backs the signed-in user's profile page. It fetches the profile through the user service, copies
 * it into private fields, and exposes read-only display properties plus edit buffers for nickname
 * and bio. Every server answer, whether from a load, a save or an avatar upload, goes through
 * ApplyMyProfile, which refreshes the fields, the navigation-rail avatar and all change
 * notifications. Save eligibility is recomputed from the busy flag, the length limits and a
 * trimmed comparison with the stored values, and each change to these pushes fresh can-execute
 * state to the commands. A QR drawer slides in over a fixed width and shows a bitmap built from
 * the user's friend code.
 */
using Avalonia.Media.Imaging;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Media;
using QuadaLio.Infrastructure.Users;

namespace QuadaLio.ViewModels;

/// <summary>
/// The "my profile" page: the signed-in user's profile as the server has it, editing of nickname
/// and bio, and the avatar upload.
/// </summary>
public sealed partial class ShellViewModel
{
    /// <summary>
    /// Both limits count characters after trimming, as IsValidProfileText checks them.
    /// </summary>
    private const int MyProfileNicknameMaxLength = 20;
    private const int MyProfileBioMaxLength = 60;

    public bool IsMyProfileLoading
    {
        get => _isMyProfileLoading;
        private set
        {
            if (SetProperty(ref _isMyProfileLoading, value))
            {
                // SetProperty returns true only on a real change, so the refresh command re-checks
                // its can-execute state just when loading starts or ends.
                RefreshMyProfileCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsMyProfileSaving
    {
        get => _isMyProfileSaving;
        private set
        {
            if (SetProperty(ref _isMyProfileSaving, value))
            {
                // All three CanSave properties begin with !IsMyProfileSaving, so they and the save
                // and edit commands must be re-evaluated whenever this flag flips.
                RefreshMyProfileEditState();
            }
        }
    }

    public bool IsMyProfileEditing
    {
        get => _isMyProfileEditing;
        private set => SetProperty(ref _isMyProfileEditing, value);
    }

    public bool IsMyProfileNicknameEditing
    {
        get => _isMyProfileNicknameEditing;
        private set => SetProperty(ref _isMyProfileNicknameEditing, value);
    }

    public bool IsMyProfileBioEditing
    {
        get => _isMyProfileBioEditing;
        private set => SetProperty(ref _isMyProfileBioEditing, value);
    }

    public bool IsMyProfileAvatarUploading
    {
        get => _isMyProfileAvatarUploading;
        private set => SetProperty(ref _isMyProfileAvatarUploading, value);
    }

    public string MyProfileStatusText
    {
        get => _myProfileStatusText;
        // Null is stored as empty, so bindings never see a null status.
        private set => SetProperty(ref _myProfileStatusText, value ?? string.Empty);
    }

    public string MyProfileUserId => _myProfileUserId;

    public string MyProfileUsername => _myProfileUsername;

    /// <summary>
    /// FirstNonEmpty is given the nickname, then the username, then a T(...) placeholder, so the
    /// label still has text for a blank profile.
    /// </summary>
    public string MyProfileNickname => FirstNonEmpty(_myProfileNickname, _myProfileUsername, T("未设置昵称"));

    public string MyProfileAvatarUrl => _myProfileAvatarUrl;

    /// <summary>
    /// With no stored avatar text, it is derived from the displayed nickname, which may itself be
    /// the username or the placeholder.
    /// </summary>
    public string MyProfileAvatarText => FirstNonEmpty(_myProfileAvatarText, BuildAvatarText(MyProfileNickname));

    /// <summary>
    /// The pretty number stands in for the account when the user has one.
    /// </summary>
    public string MyProfileAccount => FirstNonEmpty(_myProfilePrettyNumber, _myProfileUsername, _myProfileUserId);

    public string MyProfilePrettyNumber => _myProfilePrettyNumber;

    public string MyProfileMobile => FirstNonEmpty(_myProfileMobile, T("未设置手机号"));

    public string MyProfileBio => FirstNonEmpty(_myProfileBio, T("这个人还没有填写签名"));

    /// <summary>
    /// The IP segment and the normalized region are joined with " · " after blank segments are
    /// dropped. If only the region is present, the text is just the region with no separator, and
    /// with neither it is empty.
    /// </summary>
    public string MyProfileLastLoginText => string.Join(" · ", new[]
    {
        string.IsNullOrWhiteSpace(NormalizeIpText(_myProfileLastLoginIp)) ? string.Empty : $"IP：{NormalizeIpText(_myProfileLastLoginIp)}",
        NormalizeRegionText(_myProfileLastLoginRegion),
    }.Where(segment => !string.IsNullOrWhiteSpace(segment)));

    public string MyProfileBanReason => _myProfileBanReason;

    public string MyProfileEditNickname
    {
        get => _myProfileEditNickname;
        set
        {
            // Null is coerced to empty, so the Trim calls in the CanSave properties never meet
            // null.
            if (SetProperty(ref _myProfileEditNickname, value ?? string.Empty))
            {
                RefreshMyProfileEditState();
            }
        }
    }

    public string MyProfileEditBio
    {
        get => _myProfileEditBio;
        set
        {
            if (SetProperty(ref _myProfileEditBio, value ?? string.Empty))
            {
                RefreshMyProfileEditState();
            }
        }
    }

    /// <summary>
    /// Example: with a stored nickname "Bob", an edit of " Bob " trims to "Bob" and compares equal,
    /// so there is nothing to save. An edit of "" fails because a nickname may not be empty. Stored
    /// values are already trimmed by ApplyMyProfile, so the ordinal comparison is between trimmed
    /// strings.
    /// </summary>
    public bool CanSaveMyProfileNickname =>
        !IsMyProfileSaving
        && IsValidProfileText(_myProfileEditNickname, MyProfileNicknameMaxLength, allowEmpty: false)
        && !string.Equals(_myProfileEditNickname.Trim(), _myProfileNickname, StringComparison.Ordinal);

    /// <summary>
    /// A bio may be cleared, because empty text passes the check. Saving it still needs the stored
    /// bio to be non-empty, otherwise the values compare equal.
    /// </summary>
    public bool CanSaveMyProfileBio =>
        !IsMyProfileSaving
        && IsValidProfileText(_myProfileEditBio, MyProfileBioMaxLength, allowEmpty: true)
        && !string.Equals(_myProfileEditBio.Trim(), _myProfileBio, StringComparison.Ordinal);

    /// <summary>
    /// The combined save needs both fields to be valid but only one of them to differ from the
    /// stored value.
    /// </summary>
    public bool CanSaveMyProfile =>
        !IsMyProfileSaving
        && IsValidProfileText(_myProfileEditNickname, MyProfileNicknameMaxLength, allowEmpty: false)
        && IsValidProfileText(_myProfileEditBio, MyProfileBioMaxLength, allowEmpty: true)
        && (!string.Equals(_myProfileEditNickname.Trim(), _myProfileNickname, StringComparison.Ordinal)
            || !string.Equals(_myProfileEditBio.Trim(), _myProfileBio, StringComparison.Ordinal));

    /// <summary>
    /// Example: "  hello  " trims to 5 characters, which is valid for a limit of 20. A string of
    /// only spaces trims to 0, which is valid only when allowEmpty is set. Padding never counts
    /// toward the limit.
    /// </summary>
    private static bool IsValidProfileText(string? value, int maxLength, bool allowEmpty)
    {
        var text = (value ?? string.Empty).Trim();
        return (allowEmpty || text.Length > 0) && text.Length <= maxLength;
    }

    /// <summary>
    /// Loads the profile the first time the page shows, or again when refreshed by hand. Only a
    /// manual refresh shows its error as a toast.
    /// </summary>
    private async Task LoadMyProfileAsync(bool isManualRefresh)
    {
        // A load already in flight turns this call into a no-op rather than a second request.
        if (IsMyProfileLoading)
        {
            return;
        }

        // The flag is set through the UI thread because its setter raises notifications and
        // updates a command.
        await RunOnUiThreadAsync(() => IsMyProfileLoading = true);
        try
        {
            var profile = await _userService.GetMeAsync(_session, ShellLifetimeToken);
            await RunOnUiThreadAsync(() =>
            {
                ApplyMyProfile(profile);
                // Success clears any message left by an earlier failure.
                MyProfileStatusText = string.Empty;
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Cancellation through ShellLifetimeToken is caught by the empty clause above and
            // leaves no message. Any other error goes to the status text, and becomes a toast only
            // on a manual refresh.
            var message = FormatExceptionMessage(exception);
            await RunOnUiThreadAsync(() => MyProfileStatusText = message);
            if (isManualRefresh)
            {
                _showToast(message);
            }
        }
        finally
        {
            // The flag is cleared on success, failure and cancellation alike; otherwise the guard
            // at the top would block every later load.
            await RunOnUiThreadAsync(() => IsMyProfileLoading = false);
        }
    }

    private void ApplyMyProfile(CurrentUserProfile profile)
    {
        _hasLoadedMyProfile = true;
        // Falls back to the session's user id when the response carries no id.
        _myProfileUserId = FirstNonEmpty(profile.Id, _session.UserId);
        // Text fields are trimmed and null becomes empty, so later comparisons and the
        // FirstNonEmpty fallbacks see clean values.
        _myProfileUsername = profile.Username?.Trim() ?? string.Empty;
        _myProfileNickname = profile.Nickname?.Trim() ?? string.Empty;
        _myProfileAvatarUrl = MediaUrlResolver.ResolveAvatarUrl(profile.Avatar, _session.ApiBaseUrl);
        _myProfileAvatarText = BuildAvatarText(FirstNonEmpty(profile.Nickname, profile.Username));
        // The navigation rail shows the same avatar, so an upload shows there too.
        UserAvatarUrl = FirstNonEmpty(_myProfileAvatarUrl, UserAvatarUrl);
        // When the profile yields no avatar, the rail keeps its current one.
        UserAvatarText = FirstNonEmpty(_myProfileAvatarText, UserAvatarText);
        _myProfilePrettyNumber = profile.PrettyNumber?.Trim() ?? string.Empty;
        _myProfileMobile = profile.Mobile?.Trim() ?? string.Empty;
        _myProfileBio = profile.Bio?.Trim() ?? string.Empty;
        _myProfileGender = profile.Gender;
        _myProfileStatus = profile.Status;
        _myProfileBanReason = profile.BanReason?.Trim() ?? string.Empty;
        _myProfileLastLoginIp = profile.LastLoginIp?.Trim() ?? string.Empty;
        _myProfileLastLoginRegion = profile.LastLoginRegion?.Trim() ?? string.Empty;
        _myProfileCreatedAt = profile.CreatedAt;
        _myProfileUpdatedAt = profile.UpdatedAt;
        _myProfileAddFriendRequiresVerification = profile.AddFriendRequiresVerification;
        _myProfileAllowSearchByOthers = profile.AllowSearchByOthers;
        _myProfileAllowAddByQrCode = profile.AllowAddByQrCode;
        _myProfileAllowAddByUserId = profile.AllowAddByUserId;
        _myProfileAllowAddByUsername = profile.AllowAddByUsername;
        _myProfileAutoTerminateSessionKeepDays = profile.AutoTerminateSessionKeepDays;
        // The edit buffers are overwritten only while no editor is open, so a background refresh
        // never discards text being typed. The save path closes its editor before calling here so
        // that the buffers pick up the saved values.
        if (!IsMyProfileEditing && !IsMyProfileNicknameEditing && !IsMyProfileBioEditing)
        {
            // These assign the fields rather than the properties, so no notification fires here;
            // RaiseMyProfileChanged announces them all below.
            _myProfileEditNickname = _myProfileNickname;
            _myProfileEditBio = _myProfileBio;
        }

        RaiseMyProfileChanged();
    }

    private void RaiseMyProfileChanged()
    {
        // Every display, edit and privacy property is announced because each one reads fields that
        // ApplyMyProfile just replaced. The privacy getters change value only through this path.
        OnPropertyChanged(nameof(MyProfileUserId));
        OnPropertyChanged(nameof(MyProfileUsername));
        OnPropertyChanged(nameof(MyProfileNickname));
        OnPropertyChanged(nameof(MyProfileAvatarUrl));
        OnPropertyChanged(nameof(MyProfileAvatarText));
        OnPropertyChanged(nameof(MyProfileAccount));
        OnPropertyChanged(nameof(MyProfilePrettyNumber));
        OnPropertyChanged(nameof(MyProfileMobile));
        OnPropertyChanged(nameof(MyProfileBio));
        OnPropertyChanged(nameof(MyProfileLastLoginText));
        OnPropertyChanged(nameof(MyProfileBanReason));
        OnPropertyChanged(nameof(MyProfileEditNickname));
        OnPropertyChanged(nameof(MyProfileEditBio));
        OnPropertyChanged(nameof(MyProfileAddFriendRequiresVerification));
        OnPropertyChanged(nameof(MyProfileAllowSearchByOthers));
        OnPropertyChanged(nameof(MyProfileAllowAddByQrCode));
        OnPropertyChanged(nameof(MyProfileAllowAddByUserId));
        OnPropertyChanged(nameof(MyProfileAllowAddByUsername));
        // This runs last because save eligibility compares the edit buffers with the new stored
        // values.
        RefreshMyProfileEditState();
    }

    private void RefreshMyProfileEditState()
    {
        OnPropertyChanged(nameof(CanSaveMyProfile));
        OnPropertyChanged(nameof(CanSaveMyProfileNickname));
        OnPropertyChanged(nameof(CanSaveMyProfileBio));
        // The ?. calls tolerate commands that are still null.
        SaveMyProfileCommand?.NotifyCanExecuteChanged();
        SaveMyProfileNicknameCommand?.NotifyCanExecuteChanged();
        SaveMyProfileBioCommand?.NotifyCanExecuteChanged();
        StartMyProfileNicknameEditCommand?.NotifyCanExecuteChanged();
        CancelMyProfileNicknameEditCommand?.NotifyCanExecuteChanged();
        StartMyProfileBioEditCommand?.NotifyCanExecuteChanged();
        CancelMyProfileBioEditCommand?.NotifyCanExecuteChanged();
    }

    private void StartMyProfileEdit()
    {
        // These go through the properties, so each assignment refreshes the edit state.
        MyProfileEditNickname = _myProfileNickname;
        MyProfileEditBio = _myProfileBio;
        IsMyProfileEditing = true;
    }

    private void CancelMyProfileEdit()
    {
        // Cancelling is ignored while a save is in flight, so the editor stays open until the
        // save's callback closes it.
        if (IsMyProfileSaving)
        {
            return;
        }

        IsMyProfileEditing = false;
        MyProfileEditNickname = _myProfileNickname;
        MyProfileEditBio = _myProfileBio;
    }

    private void StartMyProfileNicknameEdit()
    {
        MyProfileEditNickname = _myProfileNickname;
        IsMyProfileNicknameEditing = true;
    }

    private void CancelMyProfileNicknameEdit()
    {
        IsMyProfileNicknameEditing = false;
        MyProfileEditNickname = _myProfileNickname;
    }

    private void StartMyProfileBioEdit()
    {
        MyProfileEditBio = _myProfileBio;
        IsMyProfileBioEditing = true;
    }

    private void CancelMyProfileBioEdit()
    {
        IsMyProfileBioEditing = false;
        MyProfileEditBio = _myProfileBio;
    }

    private void SaveMyProfile()
    {
        // Rechecked here so that a call made while nothing changed, or while a field is invalid,
        // sends no request.
        if (!CanSaveMyProfile)
        {
            return;
        }

        // The returned task is discarded, so errors are handled only inside
        // SaveMyProfileFieldsAsync. The callback closes the combined editor on success.
        _ = SaveMyProfileFieldsAsync(
            new { nickname = _myProfileEditNickname.Trim(), bio = _myProfileEditBio.Trim() },
            () => IsMyProfileEditing = false);
    }

    private void SaveMyProfileNickname()
    {
        if (!CanSaveMyProfileNickname)
        {
            return;
        }

        _ = SaveMyProfileFieldsAsync(new { nickname = _myProfileEditNickname.Trim() }, () => IsMyProfileNicknameEditing = false);
    }

    private void SaveMyProfileBio()
    {
        if (!CanSaveMyProfileBio)
        {
            return;
        }

        _ = SaveMyProfileFieldsAsync(new { bio = _myProfileEditBio.Trim() }, () => IsMyProfileBioEditing = false);
    }

    // Privacy flags of the profile; each change is sent on its own to PUT /users/profile.
    public bool MyProfileAddFriendRequiresVerification
    {
        get => _myProfileAddFriendRequiresVerification;
        // The setter never stores the value. The field changes only when the server's profile
        // comes back through ApplyMyProfile, which then raises the change; if the request fails,
        // the getter keeps returning the old value.
        set => _ = SaveMyProfileFieldsAsync(new { add_friend_requires_verification = value }, () => { });
    }

    public bool MyProfileAllowSearchByOthers
    {
        get => _myProfileAllowSearchByOthers;
        set => _ = SaveMyProfileFieldsAsync(new { allow_search_by_others = value }, () => { });
    }

    public bool MyProfileAllowAddByQrCode
    {
        get => _myProfileAllowAddByQrCode;
        set => _ = SaveMyProfileFieldsAsync(new { allow_add_by_qr_code = value }, () => { });
    }

    public bool MyProfileAllowAddByUserId
    {
        get => _myProfileAllowAddByUserId;
        set => _ = SaveMyProfileFieldsAsync(new { allow_add_by_user_id = value }, () => { });
    }

    public bool MyProfileAllowAddByUsername
    {
        get => _myProfileAllowAddByUsername;
        set => _ = SaveMyProfileFieldsAsync(new { allow_add_by_username = value }, () => { });
    }

    /// <summary>
    /// Sends the changed fields; on success the server's profile replaces the local one, the
    /// editor closes and the session's display name follows.
    /// </summary>
    private async Task SaveMyProfileFieldsAsync(object payload, Action closeEditor)
    {
        // Set on the calling thread before the first await, so the CanSave guards reject another
        // save at once.
        IsMyProfileSaving = true;
        try
        {
            var profile = await _userService.UpdateProfileAsync(_session, payload, ShellLifetimeToken);
            await RunOnUiThreadAsync(() =>
            {
                // The editor closes before ApplyMyProfile runs, so its editing check sees false
                // and resets the buffers to the values the server saved.
                closeEditor();
                ApplyMyProfile(profile);
                // The session record is copied with a new display name, chosen from the nickname,
                // then the username, then the previous name.
                _session = _session with { DisplayName = FirstNonEmpty(profile.Nickname, profile.Username, _session.DisplayName) };
                // A fixed name is shown when the session's display name is blank.
                DisplayName = string.IsNullOrWhiteSpace(_session.DisplayName) ? "IMPC" : _session.DisplayName;
                // The updated session is handed to whoever supplied the callback, if anyone did.
                _sessionUpdated?.Invoke(_session);
                _showToast(T("个人资料已保存"));
            });
        }
        catch (Exception exception)
        {
            var message = FormatExceptionMessage(exception);
            await RunOnUiThreadAsync(() =>
            {
                MyProfileStatusText = message;
                _showToast(message);
            });
        }
        finally
        {
            // Cleared in every outcome; the setter then refreshes the save and edit commands.
            await RunOnUiThreadAsync(() => IsMyProfileSaving = false);
        }
    }

    /// <summary>
    /// Uploads the picked image as the new avatar.
    /// </summary>
    public async Task UploadMyProfileAvatarAsync(string filePath)
    {
        // A blank path, or an upload already running, ends the call without a request.
        if (string.IsNullOrWhiteSpace(filePath) || IsMyProfileAvatarUploading)
        {
            return;
        }

        IsMyProfileAvatarUploading = true;
        try
        {
            var profile = await _mediaUploadService.UploadUserAvatarAsync(_session, filePath, null, ShellLifetimeToken);
            await RunOnUiThreadAsync(() =>
            {
                // The upload answers with a full profile, which is applied like a load and so also
                // updates the rail avatar.
                ApplyMyProfile(profile);
                _showToast(T("头像已更新"));
            });
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
        }
        finally
        {
            // Cleared in every outcome so that later uploads are not blocked by the guard above.
            await RunOnUiThreadAsync(() => IsMyProfileAvatarUploading = false);
        }
    }

    public bool IsMyProfileQrDrawerOpen
    {
        get => _isMyProfileQrDrawerOpen;
        private set => SetProperty(ref _isMyProfileQrDrawerOpen, value);
    }

    /// <summary>
    /// Host visibility is tracked apart from the open flag so the host stays visible while the
    /// drawer slides out.
    /// </summary>
    public bool IsMyProfileQrDrawerVisible => _isMyProfileQrDrawerHostVisible;

    public double MyProfileQrDrawerOffset
    {
        get => _myProfileQrDrawerOffset;
        private set => SetProperty(ref _myProfileQrDrawerOffset, value);
    }

    public Bitmap? MyProfileQrImage
    {
        get => _myProfileQrImage;
        private set
        {
            if (SetProperty(ref _myProfileQrImage, value))
            {
                // Content visibility is derived from the image, so it is announced together with
                // it.
                OnPropertyChanged(nameof(IsMyProfileQrContentVisible));
            }
        }
    }

    public bool IsMyProfileQrContentVisible => MyProfileQrImage is not null;

    /// <summary>
    /// Example: with an empty username and user id "42" the name is "my-qr-42.png"; with neither
    /// value it is "my-qr-user.png".
    /// </summary>
    public string MyProfileQrDownloadFileName => $"my-qr-{FirstNonEmpty(_myProfileUsername, _myProfileUserId, "user")}.png";

    /// <summary>
    /// Slides the QR drawer in and fetches the user's friend QR code for it.
    /// </summary>
    private async void OpenMyProfileQrDrawer()
    {
        _isMyProfileQrDrawerHostVisible = true;
        IsMyProfileQrDrawerOpen = true;
        OnPropertyChanged(nameof(IsMyProfileQrDrawerVisible));
        // The drawer first appears shifted by its full width, off-screen.
        MyProfileQrDrawerOffset = PeerDetailDrawerWidth;
        // Yielding lets the view render the off-screen position before the offset drops to 0, so
        // the drawer slides in instead of jumping. If it was closed during the yield, nothing more
        // happens.
        await Task.Yield();
        if (!_isMyProfileQrDrawerOpen)
        {
            return;
        }

        MyProfileQrDrawerOffset = 0;
        try
        {
            var code = await _qrCodeService.GetMyFriendCodeAsync(_session, ShellLifetimeToken);
            // QrContent is preferred. Otherwise a link is built from the scheme and the escaped,
            // trimmed token, and if both are blank the content is an empty string.
            var content = FirstNonEmpty(
                code.QrContent,
                string.IsNullOrWhiteSpace(code.QrToken) ? string.Empty : $"{QrCodePayloadParser.Scheme}://friend?token={Uri.EscapeDataString(code.QrToken.Trim())}");
            var bitmap = CreateGroupQrBitmap(content);
            await RunOnUiThreadAsync(() => MyProfileQrImage = bitmap);
        }
        catch (Exception exception)
        {
            var message = FormatExceptionMessage(exception);
            await RunOnUiThreadAsync(() => MyProfileStatusText = message);
            _showToast(message);
        }
    }

    private async void CloseMyProfileQrDrawer()
    {
        if (!_isMyProfileQrDrawerHostVisible)
        {
            return;
        }

        IsMyProfileQrDrawerOpen = false;
        MyProfileQrDrawerOffset = PeerDetailDrawerWidth;
        // Waits for the slide-out animation to finish before hiding the host.
        await Task.Delay(PeerDetailDrawerAnimationDuration);
        // If the drawer was reopened during the wait, the host stays visible.
        if (_isMyProfileQrDrawerOpen)
        {
            return;
        }

        _isMyProfileQrDrawerHostVisible = false;
        OnPropertyChanged(nameof(IsMyProfileQrDrawerVisible));
    }
}
