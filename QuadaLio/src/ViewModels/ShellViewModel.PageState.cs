/*
 * Holds the shell view model's page-level state as bindable properties covering the open
 * conversation, contacts, friend search and applications, group creation, member profiles, message
 * sending, the expression panel and main-menu navigation. Most setters go through SetProperty and
 * act only when the value really changed, then raise notices for derived read-only flags or
 * refresh command can-execute state so bound views re-read them. Selection setters keep the
 * IsSelected or IsActive flag on list items in step with the chosen item. Changing
 * SelectedMenuItem drives page flow: it snapshots old page visibility, notifies, tears down pages
 * that were left and lazily loads pages on first visit.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using AnimatedImage;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using ZXing;
using ZXing.Common;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Resets everything tied to the open conversation: selection, loaded messages, paging state,
    /// open panels and the status line. It is called when the chat workspace is left, and ends with
    /// RefreshMessageState so derived message flags update against the emptied state.
    /// </summary>
    private void CloseCurrentConversation()
    {
        // Nothing is open, so the reset below is skipped entirely; it runs only when a
        // conversation was selected.
        if (SelectedConversation == null)
        {
            return;
        }

        // Cancel any in-flight message load and advance the version counter before clearing, so a
        // load started for the old conversation is marked as superseded rather than filling the
        // cleared list.
        _messageLoadCts?.Cancel();
        _messageLoadVersion++;

        // The permission flag is raised only for this one assignment; the finally block drops it
        // again even if the setter or a change handler throws, so it never stays set for later
        // assignments.
        _allowConversationClear = true;
        try
        {
            SelectedConversation = null;
        }
        finally
        {
            _allowConversationClear = false;
        }

        Messages.Clear();
        _loadedMessageKeys.Clear();
        // Paging goes back to the starting cursor, and the older-history flags are cleared, so a
        // newly opened conversation pages from the start.
        _oldestConversationSeq = "0";
        _hasMoreOlderMessages = false;
        _isHistoryEndTipVisible = false;
        IsExpressionPanelOpen = false;
        ClosePeerDetailDrawer();
        MessageStatusText = string.Empty;
        RefreshMessageState();
    }

    public bool HasConversations => FilteredConversations.Count > 0;

    public bool IsConversationStatusVisible => !IsConversationLoading && FilteredConversations.Count == 0;

    /// <summary>
    /// The end-of-list tip is shown only for the unfiltered list after every page has been fetched;
    /// with a search or filter active, a short list does not mean the end was reached.
    /// </summary>
    public bool IsConversationEndTipVisible =>
        !IsConversationLoading &&
        HasConversations &&
        !IsConversationSearchActive &&
        !IsConversationFilterActive &&
        !_hasMoreConversations;

    public string ConversationStatusText
    {
        get => _conversationStatusText;
        private set
        {
            // ConversationEmptyText is derived from this text, so it is notified only when the
            // text actually changed.
            if (SetProperty(ref _conversationStatusText, value))
            {
                OnPropertyChanged(nameof(ConversationEmptyText));
            }
        }
    }

    public bool IsContactLoading
    {
        get => _isContactLoading;
        private set
        {
            // A change in loading state alters whether the refresh command may run, so its
            // can-execute is re-queried before the contact view flags are refreshed.
            if (SetProperty(ref _isContactLoading, value))
            {
                RefreshContactsCommand.NotifyCanExecuteChanged();
                RefreshContactState();
            }
        }
    }

    public bool IsContactAddMenuOpen
    {
        get => _isContactAddMenuOpen;
        set => SetProperty(ref _isContactAddMenuOpen, value);
    }

    public bool IsAddFriendDialogOpen
    {
        get => _isAddFriendDialogOpen;
        private set
        {
            // Opening or closing the dialog changes every friend-search visibility flag below,
            // because each of them requires the dialog to be open.
            if (SetProperty(ref _isAddFriendDialogOpen, value))
            {
                RefreshFriendSearchState();
            }
        }
    }

    public bool IsFriendSearchLoading
    {
        get => _isFriendSearchLoading;
        private set
        {
            if (SetProperty(ref _isFriendSearchLoading, value))
            {
                RefreshFriendSearchState();
            }
        }
    }

    public bool IsFriendGreetingDialogOpen
    {
        get => _isFriendGreetingDialogOpen;
        private set => SetProperty(ref _isFriendGreetingDialogOpen, value);
    }

    public bool IsFriendApplySubmitting
    {
        get => _isFriendApplySubmitting;
        private set
        {
            if (SetProperty(ref _isFriendApplySubmitting, value))
            {
                SubmitFriendApplicationCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string AddFriendSearchText
    {
        get => _addFriendSearchText;
        set
        {
            // Null is stored as an empty string, so the whitespace checks in the visibility flags
            // never see null; the state refresh runs before the new text is queued for searching.
            if (SetProperty(ref _addFriendSearchText, value ?? string.Empty))
            {
                RefreshFriendSearchState();
                QueueFriendSearch(_addFriendSearchText);
            }
        }
    }

    public string FriendSearchStatusText
    {
        get => _friendSearchStatusText;
        private set => SetProperty(ref _friendSearchStatusText, value);
    }

    public string ContactSearchText
    {
        get => _contactSearchText;
        set
        {
            // Queues a search for the new text and filters the local list at once; the footer is
            // re-notified because it is hidden whenever search text is present.
            if (SetProperty(ref _contactSearchText, value ?? string.Empty))
            {
                QueueContactSearch(_contactSearchText);
                ApplyContactSearchFilter();
                OnPropertyChanged(nameof(IsContactFriendsFooterVisible));
            }
        }
    }

    public string FriendApplyMessage
    {
        get => _friendApplyMessage;
        set
        {
            // Null is normalized to empty, and the submit command's can-execute is re-queried
            // because it may depend on this message.
            if (SetProperty(ref _friendApplyMessage, value ?? string.Empty))
            {
                SubmitFriendApplicationCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public FriendSearchResultItemViewModel? PendingFriendApplyTarget
    {
        get => _pendingFriendApplyTarget;
        private set
        {
            // The submit command's can-execute is re-queried whenever the target changes,
            // including when it is cleared to null.
            if (SetProperty(ref _pendingFriendApplyTarget, value))
            {
                SubmitFriendApplicationCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsMemberProfileDialogVisible
    {
        get => _isMemberProfileDialogVisible;
        private set => SetProperty(ref _isMemberProfileDialogVisible, value);
    }

    public bool IsMemberProfileLoading
    {
        get => _isMemberProfileLoading;
        private set => SetProperty(ref _isMemberProfileLoading, value);
    }

    public string MemberProfileUserId => _memberProfileUserId;
    /// <summary>
    /// These profile values are computed from backing fields on each read, so nothing here raises
    /// notices for them; MemberProfileName passes the stored name, then the user id, then a generic
    /// label to FirstNonEmpty.
    /// </summary>
    public string MemberProfileUserIdText => string.IsNullOrWhiteSpace(MemberProfileUserId) ? string.Empty : T("用户ID：") + MemberProfileUserId;
    public string MemberProfileName => FirstNonEmpty(_memberProfileName, _memberProfileUserId, T("用户"));
    public string MemberProfileAccountText => FirstNonEmpty(_memberProfileAccountText, $"ID：{_memberProfileUserId}");
    public string MemberProfileAvatarUrl => _memberProfileAvatarUrl;
    public string MemberProfileAvatarText => FirstNonEmpty(_memberProfileAvatarText, BuildAvatarText(MemberProfileName));
    public string MemberProfileMobileText => FirstNonEmpty(_memberProfileMobileText, "未设置手机号");
    public string MemberProfileBioText => FirstNonEmpty(_memberProfileBioText, "这个人还没有填写签名");
    public string MemberProfileGenderText => GenderPresentation.Text(_memberProfileGender, T);

    public string MemberProfileGenderIconText => GenderPresentation.Icon(_memberProfileGender);

    /// <summary>
    /// A stored gender of 0 hides the gender badge.
    /// </summary>
    public bool HasMemberProfileGender => _memberProfileGender != 0;

    public IBrush MemberProfileGenderBadgeBrush => GenderPresentation.BackgroundBrush(_memberProfileGender);

    public IBrush MemberProfileGenderIconBrush => GenderPresentation.ForegroundBrush(_memberProfileGender);

    public string MemberProfileStatusText => FirstNonEmpty(_memberProfileStatusText, "状态未知");
    /// <summary>
    /// The friend action shows only for a visible profile of a friend whose id differs ordinally
    /// from the signed-in session user.
    /// </summary>
    public bool IsMemberProfileFriendActionVisible =>
        IsMemberProfileDialogVisible
        && _memberProfileIsFriend
        && !string.Equals(_memberProfileUserId, _session.UserId, StringComparison.Ordinal);

    /// <summary>
    /// Decides whether the add-friend action is offered, checking in order: hidden dialog, existing
    /// friend or own profile always hide it; a QR token makes the QR result decide alone; otherwise
    /// the current conversation's rules apply.
    /// </summary>
    public bool IsMemberProfileAddActionVisible
    {
        get
        {
            if (!IsMemberProfileDialogVisible
                || _memberProfileIsFriend
                || string.Equals(_memberProfileUserId, _session.UserId, StringComparison.Ordinal))
            {
                return false;
            }

            // When the profile was opened with a non-blank QR token, its apply flag decides and
            // the conversation rules below are not consulted.
            if (!string.IsNullOrWhiteSpace(_memberProfileQrToken))
            {
                return _memberProfileQrCanApply;
            }

            // With no selected conversation, the lifted comparison null != 2 is true, so the
            // action shows. For ChatType 2 it shows only after the restriction settings have
            // loaded and either adding is not forbidden, the current user manages the group, or
            // the profile's role is 2 or higher; before loading it stays hidden.
            return SelectedConversation?.ChatType != 2
                || (_chatGroupFriendRestrictionLoaded
                    && (!_chatGroupForbidMemberAddFriend
                        || IsCurrentGroupManager
                        || _memberProfileGroupRole >= 2));
        }
    }

    /// <summary>
    /// The prompt, the result list and the empty notice need the dialog open and no search running;
    /// blank text shows the prompt, while non-blank text with zero results shows the empty notice.
    /// </summary>
    public bool IsFriendSearchPromptVisible =>
        IsAddFriendDialogOpen &&
        !IsFriendSearchLoading &&
        string.IsNullOrWhiteSpace(AddFriendSearchText);

    public bool HasFriendSearchResults => FriendSearchResults.Count > 0;

    public bool IsFriendSearchEmptyVisible =>
        IsAddFriendDialogOpen &&
        !IsFriendSearchLoading &&
        !string.IsNullOrWhiteSpace(AddFriendSearchText) &&
        FriendSearchResults.Count == 0;

    public bool IsCreateGroupDialogOpen
    {
        get => _isCreateGroupDialogOpen;
        private set => SetProperty(ref _isCreateGroupDialogOpen, value);
    }

    public bool IsCreateGroupLoading
    {
        get => _isCreateGroupLoading;
        private set
        {
            // Loading state changes the create-group visibility flags, which all require loading
            // to be finished.
            if (SetProperty(ref _isCreateGroupLoading, value))
            {
                RefreshCreateGroupState();
            }
        }
    }

    public bool IsCreateGroupSubmitting
    {
        get => _isCreateGroupSubmitting;
        private set
        {
            // Submitting blocks another submit, so the command and CanSubmitCreateGroup are both
            // re-notified.
            if (SetProperty(ref _isCreateGroupSubmitting, value))
            {
                SubmitCreateGroupCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(CanSubmitCreateGroup));
            }
        }
    }

    public string CreateGroupName
    {
        get => _createGroupName;
        set
        {
            // The name is one of the submit conditions, so the command and CanSubmitCreateGroup
            // are re-evaluated on every real change.
            if (SetProperty(ref _createGroupName, value ?? string.Empty))
            {
                SubmitCreateGroupCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(CanSubmitCreateGroup));
            }
        }
    }

    public string CreateGroupDescription
    {
        get => _createGroupDescription;
        set => SetProperty(ref _createGroupDescription, value ?? string.Empty);
    }

    public string CreateGroupMemberSearchText
    {
        get => _createGroupMemberSearchText;
        set
        {
            // Each real change to the member search text re-runs the member filter.
            if (SetProperty(ref _createGroupMemberSearchText, value ?? string.Empty))
            {
                ApplyCreateGroupMemberFilter();
            }
        }
    }

    public string CreateGroupStatusText
    {
        get => _createGroupStatusText;
        private set => SetProperty(ref _createGroupStatusText, value);
    }

    public double CreateGroupLoadProgress
    {
        get => _createGroupLoadProgress;
        private set
        {
            // Values are clamped to the range 0 to 1 before storing, so 1.3 is stored as 1 and
            // shown as "100%". SetProperty compares the clamped value, so two inputs that clamp
            // alike raise no notice.
            if (SetProperty(ref _createGroupLoadProgress, Math.Clamp(value, 0, 1)))
            {
                OnPropertyChanged(nameof(CreateGroupLoadProgressText));
            }
        }
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default: 0.456 becomes "46%", while 0.125 gives 12.5,
    /// which rounds to the even 12 and shows "12%".
    /// </summary>
    public string CreateGroupLoadProgressText => $"{Math.Clamp((int)Math.Round(CreateGroupLoadProgress * 100), 0, 100)}%";

    /// <summary>
    /// The count is recomputed by scanning every member on each read; the count text and
    /// CanSubmitCreateGroup both rely on it.
    /// </summary>
    public int SelectedCreateGroupMemberCount => CreateGroupMembers.Count(member => member.IsSelected);

    public string SelectedCreateGroupMemberCountText => $"{T("已选择")} {SelectedCreateGroupMemberCount} {T("人")}";

    public bool HasCreateGroupMembers => !IsCreateGroupLoading && FilteredCreateGroupMembers.Count > 0;

    public bool IsCreateGroupEmptyVisible => !IsCreateGroupLoading && FilteredCreateGroupMembers.Count == 0;

    /// <summary>
    /// Submitting needs no submit in progress, a non-whitespace name and at least one selected
    /// member; for example, name "  " with three members selected is still refused.
    /// </summary>
    public bool CanSubmitCreateGroup =>
        !IsCreateGroupSubmitting &&
        !string.IsNullOrWhiteSpace(CreateGroupName) &&
        SelectedCreateGroupMemberCount > 0;

    /// <summary>
    /// Each selection setter below follows one pattern: re-selecting the same reference returns
    /// early, the old item's flag is cleared before assignment and the new item's flag is set
    /// afterwards, so only the current item stays flagged.
    /// </summary>
    public ContactTabViewModel? SelectedContactTab
    {
        get => _selectedContactTab;
        set
        {
            if (ReferenceEquals(_selectedContactTab, value))
            {
                return;
            }

            if (_selectedContactTab != null)
            {
                _selectedContactTab.IsSelected = false;
            }

            if (SetProperty(ref _selectedContactTab, value))
            {
                if (_selectedContactTab != null)
                {
                    _selectedContactTab.IsSelected = true;
                }

                RefreshContactState();
            }
        }
    }

    public ContactFriendItemViewModel? SelectedContactFriend
    {
        get => _selectedContactFriend;
        set
        {
            if (ReferenceEquals(_selectedContactFriend, value))
            {
                return;
            }

            if (_selectedContactFriend != null)
            {
                _selectedContactFriend.IsActive = false;
            }

            if (SetProperty(ref _selectedContactFriend, value))
            {
                if (_selectedContactFriend != null)
                {
                    _selectedContactFriend.IsActive = true;
                }

                // Clearing the friend selection shows a prompt in the detail area; choosing a
                // friend clears it.
                ContactDetailStatusText = _selectedContactFriend == null ? T("选择一位好友查看资料") : string.Empty;
                RefreshContactState();
            }
        }
    }

    public ContactGroupItemViewModel? SelectedContactGroup
    {
        get => _selectedContactGroup;
        set
        {
            if (ReferenceEquals(_selectedContactGroup, value))
            {
                return;
            }

            if (_selectedContactGroup != null)
            {
                _selectedContactGroup.IsActive = false;
            }

            if (SetProperty(ref _selectedContactGroup, value))
            {
                if (_selectedContactGroup != null)
                {
                    _selectedContactGroup.IsActive = true;
                }

                RefreshContactState();
            }
        }
    }

    public ContactTagItemViewModel? SelectedContactTag
    {
        get => _selectedContactTag;
        set
        {
            if (ReferenceEquals(_selectedContactTag, value))
            {
                return;
            }

            if (_selectedContactTag != null)
            {
                _selectedContactTag.IsActive = false;
            }

            if (SetProperty(ref _selectedContactTag, value))
            {
                if (_selectedContactTag != null)
                {
                    _selectedContactTag.IsActive = true;
                }

                // A new tag starts a fire-and-forget reload of that tag's friends with reset, so
                // results for the previous tag are not appended to.
                _ = LoadTagFriendsAsync(reset: true);
                RefreshContactState();
            }
        }
    }

    public ContactApplicationItemViewModel? SelectedContactApplication
    {
        get => _selectedContactApplication;
        set
        {
            // Only a real change to a non-null item opens the conversation; assigning null just
            // records it, and assigning the same item again does nothing because SetProperty
            // returns false.
            if (SetProperty(ref _selectedContactApplication, value) && value != null)
            {
                TryOpenApplicationConversation(value);
            }
        }
    }

    public ContactFriendItemViewModel? SelectedContactTagFriend
    {
        get => _selectedContactTagFriend;
        set
        {
            // Same rule as applications: only a newly chosen, non-null tag friend opens a
            // conversation.
            if (SetProperty(ref _selectedContactTagFriend, value) && value != null)
            {
                OpenFriendConversation(value);
            }
        }
    }

    public string ContactStatusText
    {
        get => _contactStatusText;
        private set => SetProperty(ref _contactStatusText, value);
    }

    public string ContactDetailStatusText
    {
        get => _contactDetailStatusText;
        private set => SetProperty(ref _contactDetailStatusText, value);
    }

    /// <summary>
    /// Tab visibility compares the selected tab's Id string with fixed ids, so no tab panel shows
    /// while SelectedContactTab is null.
    /// </summary>
    public bool IsContactFriendsTabVisible => SelectedContactTab?.Id == "friends";

    public bool IsContactGroupsTabVisible => SelectedContactTab?.Id == "groups";

    public bool IsContactApplicationsTabVisible => SelectedContactTab?.Id == "applications";

    public bool IsContactTagsTabVisible => SelectedContactTab?.Id == "tags";

    public bool HasContactFriends => FilteredContactFriends.Count > 0;

    /// <summary>
    /// The friend count footer appears only when every friend page has been fetched, loading is
    /// done, at least one friend exists and no search text is entered, so the total it shows covers
    /// the whole list.
    /// </summary>
    public bool IsContactFriendsFooterVisible =>
        IsContactFriendsTabVisible &&
        !IsContactLoading &&
        !_hasMoreContactFriends &&
        ContactFriends.Count > 0 &&
        string.IsNullOrWhiteSpace(ContactSearchText);

    public string ContactFriendsFooterText => $"共{ContactFriends.Count}个好友";

    public bool HasSelectedContactFriend => SelectedContactFriend != null;

    /// <summary>
    /// Placeholders ask the user to pick an item only when the list has entries and nothing is
    /// selected; an empty list shows the empty notice instead.
    /// </summary>
    public bool IsContactFriendPlaceholderVisible =>
        IsContactFriendsTabVisible &&
        !IsContactLoading &&
        FilteredContactFriends.Count > 0 &&
        SelectedContactFriend == null;

    public bool IsContactEmptyVisible => !IsContactLoading && IsContactFriendsTabVisible && FilteredContactFriends.Count == 0;

    public bool HasContactGroups => FilteredContactGroups.Count > 0;

    public bool HasSelectedContactGroup => SelectedContactGroup != null;

    public bool IsContactGroupsEmptyVisible =>
        !IsContactLoading &&
        IsContactGroupsTabVisible &&
        FilteredContactGroups.Count == 0;

    public bool IsContactGroupPlaceholderVisible =>
        IsContactGroupsTabVisible &&
        !IsContactLoading &&
        FilteredContactGroups.Count > 0 &&
        SelectedContactGroup == null;

    public bool HasContactApplications => FilteredContactApplications.Count > 0;

    public bool IsContactApplicationsEmptyVisible =>
        !IsContactLoading &&
        IsContactApplicationsTabVisible &&
        FilteredContactApplications.Count == 0;

    public bool HasContactTags => FilteredContactTags.Count > 0;

    public bool HasSelectedContactTag => SelectedContactTag != null;

    public bool IsContactTagPlaceholderVisible =>
        IsContactTagsTabVisible &&
        !IsContactLoading &&
        FilteredContactTags.Count > 0 &&
        SelectedContactTag == null;

    public bool HasContactTagFriends => FilteredContactTagFriends.Count > 0;

    public bool IsContactTagsEmptyVisible => !IsContactLoading && IsContactTagsTabVisible && FilteredContactTags.Count == 0;

    public bool IsMessageLoading
    {
        get => _isMessageLoading;
        private set
        {
            if (SetProperty(ref _isMessageLoading, value))
            {
                // Message flags depend on loading state, so RefreshMessageState runs on each real
                // change.
                RefreshMessageState();
            }
        }
    }

    public bool HasSelectedConversation => SelectedConversation != null;

    public bool IsSelectedSystemNoticeConversation => IsSystemNoticeConversation(SelectedConversation);

    /// <summary>
    /// Without a selected conversation, the badge falls back to a generic label and transparent or
    /// white brushes, so bindings never receive null.
    /// </summary>
    public string SelectedSystemNoticeBadgeText => SelectedConversation?.SystemNoticeBadgeText ?? T("系统");

    public IBrush SelectedSystemNoticeBadgeBackgroundBrush => SelectedConversation?.SystemNoticeBadgeBackgroundBrush ?? Brushes.Transparent;

    public IBrush SelectedSystemNoticeBadgeBorderBrush => SelectedConversation?.SystemNoticeBadgeBorderBrush ?? Brushes.Transparent;

    public IBrush SelectedSystemNoticeBadgeForegroundBrush => SelectedConversation?.SystemNoticeBadgeForegroundBrush ?? Brushes.White;

    public bool HasMessages => HasSelectedConversation && Messages.Count > 0;

    /// <summary>
    /// The status line shows only for an open conversation that has no messages, is not loading,
    /// has non-blank text, and has assistant suggestions hidden.
    /// </summary>
    public bool IsMessageStatusVisible =>
        HasSelectedConversation &&
        !IsMessageLoading &&
        Messages.Count == 0 &&
        !string.IsNullOrWhiteSpace(MessageStatusText) &&
        !IsAIAssistantSuggestionsVisible;

    public bool IsChatPlaceholderVisible => !HasSelectedConversation;

    /// <summary>
    /// The composer hides in forward selection mode and in system notice conversations; with no
    /// active channel composer, ?? true leaves it visible, and otherwise that composer's CanPublish
    /// decides.
    /// </summary>
    public bool IsComposerVisible =>
        HasSelectedConversation
        && !IsForwardSelectionMode
        && !IsSelectedSystemNoticeConversation
        && (ActiveChannelComposer?.CanPublish ?? true);

    public string MessageStatusText
    {
        get => _messageStatusText;
        private set
        {
            // The status flag depends on this text, so it is re-notified with it.
            if (SetProperty(ref _messageStatusText, value))
            {
                OnPropertyChanged(nameof(IsMessageStatusVisible));
            }
        }
    }

    public bool IsOlderMessagesLoading
    {
        get => _isOlderMessagesLoading;
        private set => SetProperty(ref _isOlderMessagesLoading, value);
    }

    public bool IsTextSending
    {
        get => _isTextSending;
        private set => SetProperty(ref _isTextSending, value);
    }

    public bool IsMediaSendActive
    {
        get => _isMediaSendActive;
        private set => SetProperty(ref _isMediaSendActive, value);
    }

    public bool IsGroupAvatarUploading
    {
        get => _isGroupAvatarUploading;
        private set => SetProperty(ref _isGroupAvatarUploading, value);
    }

    public double MediaSendProgress
    {
        get => _mediaSendProgress;
        private set
        {
            // The same clamping as group progress applies, so the percentage text needs no extra
            // clamp; 0.5 shows as "50%".
            if (SetProperty(ref _mediaSendProgress, Math.Clamp(value, 0, 1)))
            {
                OnPropertyChanged(nameof(MediaSendProgressText));
            }
        }
    }

    public string MediaSendText
    {
        get => _mediaSendText;
        private set => SetProperty(ref _mediaSendText, value);
    }

    public string MediaSendProgressText => $"{Math.Round(MediaSendProgress * 100)}%";

    public bool IsExpressionPanelOpen
    {
        get => _isExpressionPanelOpen;
        set => SetProperty(ref _isExpressionPanelOpen, value);
    }

    public bool IsUserExpressionPreviewOpen
    {
        get => _isUserExpressionPreviewOpen;
        private set => SetProperty(ref _isUserExpressionPreviewOpen, value);
    }

    public ComposerExpressionItemViewModel? PreviewExpressionItem
    {
        get => _previewExpressionItem;
        private set => SetProperty(ref _previewExpressionItem, value);
    }

    public bool IsStickerPackDownloading
    {
        get => _isStickerPackDownloading;
        private set
        {
            // Both sticker pack panels depend on the download state, so they are re-notified
            // whenever it changes.
            if (SetProperty(ref _isStickerPackDownloading, value))
            {
                OnPropertyChanged(nameof(IsStickerPackDownloadPromptVisible));
                OnPropertyChanged(nameof(IsSelectedStickerPackContentVisible));
            }
        }
    }

    public double StickerPackDownloadProgress
    {
        get => _stickerPackDownloadProgress;
        private set
        {
            // Unlike media progress, this value is stored unclamped; the text clamps instead, so
            // 1.2 is kept but shown as "100%".
            if (SetProperty(ref _stickerPackDownloadProgress, value))
            {
                OnPropertyChanged(nameof(StickerPackDownloadProgressText));
            }
        }
    }

    public string StickerPackDownloadProgressText => $"{Math.Clamp((int)Math.Round(StickerPackDownloadProgress * 100), 0, 100)}%";

    public bool IsExpressionUploadActive
    {
        get => _isExpressionUploadActive;
        private set => SetProperty(ref _isExpressionUploadActive, value);
    }

    public double ExpressionUploadProgress
    {
        get => _expressionUploadProgress;
        private set
        {
            if (SetProperty(ref _expressionUploadProgress, value))
            {
                OnPropertyChanged(nameof(ExpressionUploadProgressText));
            }
        }
    }

    public string ExpressionUploadText
    {
        get => _expressionUploadText;
        private set => SetProperty(ref _expressionUploadText, value);
    }

    /// <summary>
    /// Upload progress is also stored unclamped and clamped only in this text, e.g. -0.1 shows as
    /// "0%".
    /// </summary>
    public string ExpressionUploadProgressText => $"{Math.Clamp((int)Math.Round(ExpressionUploadProgress * 100), 0, 100)}%";

    /// <summary>
    /// A new render state is built on every read from the current section and pack id.
    /// </summary>
    public ExpressionSectionRenderState ExpressionSectionContent =>
        new(this, _selectedExpressionSection, _selectedStickerPackId);

    public bool IsEmojiSectionVisible => _selectedExpressionSection == "emoji";

    public bool IsMineSectionVisible => _selectedExpressionSection == "mine";

    public bool IsStickerPackSectionVisible => _selectedExpressionSection == "pack";

    public bool IsEmojiTabSelected => _selectedExpressionSection == "emoji";

    public bool IsMineTabSelected => _selectedExpressionSection == "mine";

    public string SelectedStickerPackName => _selectedStickerPackName;

    /// <summary>
    /// Installation is checked through the download service on every read, using the version listed
    /// for the selected pack; a pack id missing from StickerPacks is checked with an empty version.
    /// </summary>
    public bool IsSelectedStickerPackDownloaded =>
        _stickerPackDownloadService.IsPackInstalled(_selectedStickerPackId, SelectedStickerPackVersion);

    /// <summary>
    /// Inside the pack section, exactly one of the prompt or the content can show when no download
    /// is running; during a download both are hidden.
    /// </summary>
    public bool IsStickerPackDownloadPromptVisible => IsStickerPackSectionVisible
        && !IsSelectedStickerPackDownloaded
        && !IsStickerPackDownloading;

    public bool IsSelectedStickerPackContentVisible => IsStickerPackSectionVisible
        && IsSelectedStickerPackDownloaded
        && !IsStickerPackDownloading;

    /// <summary>
    /// Pack ids are matched case-insensitively, so "Cats" and "cats" refer to the same entry.
    /// </summary>
    private string SelectedStickerPackVersion =>
        StickerPacks.FirstOrDefault(item => string.Equals(item.Id, _selectedStickerPackId, StringComparison.OrdinalIgnoreCase))?.Version
        ?? string.Empty;

    /// <summary>
    /// Main navigation: swaps the selected menu item, re-notifies every page flag, pauses or
    /// resumes channels, tears down pages that were just left and starts first-time loads for the
    /// page now shown.
    /// </summary>
    public MenuItemViewModel? SelectedMenuItem
    {
        get => _selectedMenuItem;
        set
        {
            // Visibility is captured under the old selection, before any early return or notice,
            // so the checks further down can detect which pages were just left.
            bool wasChatWorkspacePageVisible = IsChatWorkspacePageVisible;
            bool wasContactsPageVisible = IsContactsPageVisible;
            bool wasSettingsPageVisible = IsSettingsPageVisible;
            bool wasWalletPageVisible = IsWalletPageVisible;
            bool wasPointsPageVisible = IsPointsPageVisible;
            bool wasPrettyNumberPageVisible = IsPrettyNumberPageVisible;
            bool wasMomentsPageVisible = IsMomentsPageVisible;
            if (ReferenceEquals(_selectedMenuItem, value))
            {
                return;
            }

            if (_selectedMenuItem != null)
            {
                _selectedMenuItem.IsSelected = false;
            }

            // Page visibility flags are all derived from SelectedMenuItem, so each is raised
            // explicitly once the selection really changed.
            if (SetProperty(ref _selectedMenuItem, value))
            {
                if (_selectedMenuItem != null)
                {
                    _selectedMenuItem.IsSelected = true;
                }

                OnPropertyChanged(nameof(IsMessagesPageVisible));
                OnPropertyChanged(nameof(IsAIAssistantPageVisible));
                OnPropertyChanged(nameof(IsSessionGroupsPageVisible));
                OnPropertyChanged(nameof(IsChatWorkspacePageVisible));
                OnPropertyChanged(nameof(IsSessionGroupNavRootActive));
                OnPropertyChanged(nameof(IsContactsPageVisible));
                OnPropertyChanged(nameof(IsSettingsPageVisible));
                OnPropertyChanged(nameof(IsMyProfilePageVisible));
                OnPropertyChanged(nameof(IsWalletPageVisible));
                OnPropertyChanged(nameof(IsPointsPageVisible));
                OnPropertyChanged(nameof(IsPrettyNumberPageVisible));
                OnPropertyChanged(nameof(IsMomentsPageVisible));
                OnPropertyChanged(nameof(IsChannelsPageVisible));
                OnPropertyChanged(nameof(IsStandardChatPageVisible));
                // Channels resume only while the chat workspace shows with channels enabled; in
                // every other case they are paused.
                if (IsChatWorkspacePageVisible && ChannelsEnabled)
                {
                    _ = Channels.ResumeAsync();
                }
                else
                {
                    Channels?.Pause();
                }
                OnPropertyChanged(nameof(IsBlankPageVisible));

                // Leaving the chat workspace closes the open conversation, which cancels pending
                // message loads and clears the message list.
                if (wasChatWorkspacePageVisible && !IsChatWorkspacePageVisible)
                {
                    CloseCurrentConversation();
                }

                // The session group selection is cleared on any navigation that leaves the groups
                // page hidden, not only on a transition away from it.
                if (!IsSessionGroupsPageVisible && SelectedSessionGroup != null)
                {
                    SelectedSessionGroup = null;
                }

                // Each teardown below runs only on the transition from visible to hidden, so
                // dialogs and state survive navigation between other pages.
                if (wasContactsPageVisible && !IsContactsPageVisible)
                {
                    ResetContactsPageState();
                }

                if (wasSettingsPageVisible && !IsSettingsPageVisible)
                {
                    CloseChangeLoginPasswordDialog();
                }

                if (wasWalletPageVisible && !IsWalletPageVisible)
                {
                    ResetWalletPageState();
                }

                if (wasPointsPageVisible && !IsPointsPageVisible)
                {
                    ClosePointsConvertDialogIfNeeded();
                }

                if (wasPrettyNumberPageVisible && !IsPrettyNumberPageVisible)
                {
                    ClosePrettyNumberDialogs();
                }

                if (wasMomentsPageVisible && !IsMomentsPageVisible)
                {
                    CloseMomentComposer();
                    IsMomentNotificationsPanelVisible = false;
                    SelectedMoment = null;
                }

                // The profile QR drawer is closed after every navigation that does not show the
                // profile page.
                if (!IsMyProfilePageVisible)
                {
                    CloseMyProfileQrDrawer();
                }

                // Each page below loads lazily on first visit, guarded by its own loaded flag; the
                // loads are fire-and-forget, so the setter returns before any data arrives.
                if (IsContactsPageVisible && !_hasLoadedContacts)
                {
                    _ = RefreshContactsAsync(false);
                }

                if (IsSessionGroupsPageVisible && !_hasLoadedSessionGroupsPage)
                {
                    _ = LoadSessionGroupsPageAsync(false);
                }

                if (IsMyProfilePageVisible && !_hasLoadedMyProfile)
                {
                    _ = LoadMyProfileAsync(false);
                }

                if (IsWalletPageVisible && !_hasLoadedWallet)
                {
                    _ = LoadWalletAsync(false);
                }

                if (IsPointsPageVisible && !_hasLoadedPoints)
                {
                    _ = LoadPointsAsync(false);
                }

                if (IsPrettyNumberPageVisible && !_hasLoadedPrettyNumbers)
                {
                    _ = LoadPrettyNumbersAsync(false);
                }

                if (IsMomentsPageVisible && !_hasLoadedMoments)
                {
                    _ = LoadMomentsAsync(reset: false, showErrors: false);
                }
            }
        }
    }

    /// <summary>
    /// The messages page counts as visible for both the messages item and the AI assistant item,
    /// and the chat workspace adds the session groups page to those.
    /// </summary>
    public bool IsMessagesPageVisible =>
        SelectedMenuItem?.Id == "messages" || SelectedMenuItem?.Id == AIAssistantMenuId;

    public bool IsChatWorkspacePageVisible => IsMessagesPageVisible || IsSessionGroupsPageVisible;

    public bool IsContactsPageVisible => SelectedMenuItem?.Id == "contacts";

    public bool IsMyProfilePageVisible => SelectedMenuItem?.Id == "profile";
}
