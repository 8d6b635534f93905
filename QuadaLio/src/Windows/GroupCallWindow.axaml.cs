/*
 * Shows a group call: the other members with their media state, the elapsed time with the head
 * count, and the local microphone and camera buttons. The coordinator drives the window from
 * outside through UpsertMember, RemoveMember, UpdateMemberMedia, SetLocalMedia, ApplySignal and
 * Finish. The buttons and the closing of the window call back into the coordinator. Finish makes
 * the window terminal: the clock, buttons and status updates stop, and the window closes itself
 * 1.5 s later. Closing the window while the call is still live asks the coordinator to leave.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Calls;
using QuadaLio.Localization;
using QuadaLio.Shared;

namespace QuadaLio.Windows;

/// <summary>
/// The window of a group call: the group, the members in the call with their microphone and
/// camera state, and the local media and leave actions, which go to the coordinator. This build
/// carries no audio or video of its own.
/// </summary>
public partial class GroupCallWindow : Window
{
    private readonly GroupCallCoordinator _coordinator;
    private readonly GroupCallInfo _call;
    /// <summary>
    /// Rows bound to MembersList. The constructor leaves the local user out, and the head count
    /// adds one for them.
    /// </summary>
    private readonly ObservableCollection<MemberRow> _members = new();
    /// <summary>
    /// Refreshes the duration once a second on the UI thread.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The duration counts from when the window was built, not from any time in the call info.
    /// </summary>
    private readonly DateTimeOffset _startedAt = DateTimeOffset.Now;
    private bool _microphoneEnabled;
    private bool _cameraEnabled;
    private bool _closed;

    public GroupCallWindow(GroupCallCoordinator coordinator, GroupCallInfo call)
    {
        _coordinator = coordinator;
        _call = call;
        InitializeComponent();

        GroupAvatar.ImageUrl = call.GroupAvatarUrl;
        GroupAvatar.FallbackText = call.GroupName;
        GroupNameText.Text = call.GroupName;
        Title = call.GroupName;
        CallTypeText.Text = LocalizedText.T(call.IsVideo ? "群视频通话" : "群语音通话");
        CameraButton.IsVisible = call.IsVideo;
        MembersList.ItemsSource = _members;

        var self = call.FindMember(call.CurrentUserId);
        // If the current user is not among the members, the microphone defaults to on and the
        // camera to off.
        _microphoneEnabled = self?.MicrophoneEnabled ?? true;
        _cameraEnabled = self?.CameraEnabled ?? false;
        foreach (var member in call.Members)
        {
            if (!member.IsSelf)
            {
                UpsertMember(member, false);
            }
        }

        _clock.Tick += (_, _) => UpdateStatus();
        _clock.Start();
        Closing += OnWindowClosing;
        Closed += OnWindowClosed;
        UpdateMediaButtons();
        UpdateStatus();
    }

    public bool IsTerminal { get; private set; }

    /// <summary>
    /// Adds a member or refreshes an existing one. initiate says whether this side would open the
    /// peer connection; with no media engine there is no connection to open.
    /// </summary>
    public void UpsertMember(GroupCallMemberInfo member, bool initiate)
    {
        // Members are matched by ordinal user id, so a repeated upsert refreshes the existing row
        // instead of adding a second one. The initiate argument is not read.
        var row = _members.FirstOrDefault(item => string.Equals(item.UserId, member.UserId, StringComparison.Ordinal));
        if (row is null)
        {
            row = new MemberRow(member.UserId);
            _members.Add(row);
        }

        // A blank nickname falls back to the user id.
        row.Name = string.IsNullOrWhiteSpace(member.Nickname) ? member.UserId : member.Nickname;
        row.AvatarUrl = member.AvatarUrl;
        row.SetMedia(member.MicrophoneEnabled, member.CameraEnabled);
        UpdateStatus();
    }

    public void RemoveMember(string userId)
    {
        var row = _members.FirstOrDefault(item => string.Equals(item.UserId, userId, StringComparison.Ordinal));
        if (row is not null)
        {
            _members.Remove(row);
        }

        // The status is refreshed even when the id was unknown and nothing was removed.
        UpdateStatus();
    }

    public void UpdateMemberMedia(string userId, bool microphoneEnabled, bool cameraEnabled)
    {
        // The local user's id updates the buttons rather than a row; other ids with no row are
        // ignored.
        if (string.Equals(userId, _call.CurrentUserId, StringComparison.Ordinal))
        {
            SetLocalMedia(microphoneEnabled, cameraEnabled);
            return;
        }

        _members.FirstOrDefault(item => string.Equals(item.UserId, userId, StringComparison.Ordinal))
            ?.SetMedia(microphoneEnabled, cameraEnabled);
    }

    /// <summary>Shows the local microphone and camera state, as the coordinator last confirmed.</summary>
    public void SetLocalMedia(bool microphoneEnabled, bool cameraEnabled)
    {
        // Changes only what is shown. The click handlers are what send the new state to the
        // coordinator.
        _microphoneEnabled = microphoneEnabled;
        _cameraEnabled = cameraEnabled;
        UpdateMediaButtons();
    }

    /// <summary>
    /// Signals from other members. Offers, answers and candidates have no media engine to go to
    /// in this build; they are only logged.
    /// </summary>
    public void ApplySignal(string fromUserId, string kind, JsonElement payload)
    {
        if (IsTerminal)
        {
            return;
        }

        // Only the session, the sender and the kind are logged; the payload is not read.
        AppDebugLog.Info($"group_call.signal.in session={_call.SessionId} from={fromUserId} kind={kind}");
    }

    public void Finish(string text)
    {
        if (IsTerminal)
        {
            return;
        }

        // Set before the close, so OnWindowClosing sees a terminal window and sends no leave.
        IsTerminal = true;
        _clock.Stop();
        StatusText.Text = LocalizedText.T(text);
        MicrophoneButton.IsEnabled = false;
        CameraButton.IsEnabled = false;
        LeaveButton.IsEnabled = false;
        // The 1.5 s delay keeps the end text readable. The _closed check skips Close if the user
        // already closed the window in the meantime.
        DispatcherTimer.RunOnce(() =>
        {
            if (!_closed)
            {
                Close();
            }
        }, TimeSpan.FromSeconds(1.5));
    }

    private void UpdateStatus()
    {
        if (IsTerminal)
        {
            return;
        }

        var elapsed = DateTimeOffset.Now - _startedAt;
        // For example, 75 s gives "01:15" and 3725 s gives "1:02:05".
        var duration = elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"mm\:ss");
        // The +1 counts the local user, who has no row: two other members give the duration, then
        // "3" and the localized unit.
        StatusText.Text = $"{duration} · {_members.Count + 1}{LocalizedText.T("人")}";
    }

    private void UpdateMediaButtons()
    {
        // Labels name the action a click performs: with the microphone on, the button offers to
        // mute.
        MicrophoneButton.Content = LocalizedText.T(_microphoneEnabled ? "静音" : "取消静音");
        CameraButton.Content = LocalizedText.T(_cameraEnabled ? "关闭摄像头" : "打开摄像头");
    }

    private void OnMicrophoneClicked(object? sender, RoutedEventArgs e)
    {
        if (IsTerminal)
        {
            return;
        }

        // The button flips at once, then the coordinator gets both values. Its task is not
        // awaited.
        SetLocalMedia(!_microphoneEnabled, _cameraEnabled);
        _ = _coordinator.UpdateMediaStateAsync(_microphoneEnabled, _cameraEnabled);
    }

    private void OnCameraClicked(object? sender, RoutedEventArgs e)
    {
        if (IsTerminal)
        {
            return;
        }

        SetLocalMedia(_microphoneEnabled, !_cameraEnabled);
        _ = _coordinator.UpdateMediaStateAsync(_microphoneEnabled, _cameraEnabled);
    }

    private void OnLeaveClicked(object? sender, RoutedEventArgs e)
    {
        // The window is not closed here; leaving goes through the coordinator.
        _ = _coordinator.LeaveCurrentAsync("leave");
    }

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Only a window closed during a live call leaves it; after Finish no leave is sent.
        if (!IsTerminal)
        {
            _ = _coordinator.LeaveCurrentAsync("window_closed");
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // _closed stops the delayed Close in Finish, and the coordinator is told which window
        // closed.
        _closed = true;
        _clock.Stop();
        _coordinator.NotifyWindowClosed(this);
    }

    /// <summary>
    /// A bindable row that raises PropertyChanged only when a value really changes.
    /// </summary>
    private sealed class MemberRow : INotifyPropertyChanged
    {
        private string _name = string.Empty;
        private string _avatarUrl = string.Empty;
        private string _mediaText = string.Empty;

        public MemberRow(string userId)
        {
            UserId = userId;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string UserId { get; }

        public string Name
        {
            get => _name;
            set => Set(ref _name, value, nameof(Name));
        }

        public string AvatarUrl
        {
            get => _avatarUrl;
            set => Set(ref _avatarUrl, value, nameof(AvatarUrl));
        }

        public string MediaText
        {
            get => _mediaText;
            private set => Set(ref _mediaText, value, nameof(MediaText));
        }

        public void SetMedia(bool microphoneEnabled, bool cameraEnabled)
        {
            var microphone = LocalizedText.T(microphoneEnabled ? "麦克风开" : "麦克风关");
            // The camera part is appended only when the camera is on; otherwise only the
            // microphone text shows.
            MediaText = cameraEnabled ? microphone + " · " + LocalizedText.T("摄像头开") : microphone;
        }

        private void Set(ref string field, string value, string propertyName)
        {
            // An ordinally equal value raises no event.
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
