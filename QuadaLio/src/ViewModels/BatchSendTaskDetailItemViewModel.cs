/*
 * Turns one BatchSendTaskDetailItem into a read-only result row. Its fields are copied once, and
 * the status label and colour are mapped from the raw status string. Unknown statuses are shown as
 * they are.
 */
using QuadaLio.Infrastructure.Messages;
using Avalonia.Media;

namespace QuadaLio.ViewModels;

/// <summary>
/// 群发任务详情行状态文案转换，集中维护成功、跳过和失败的展示规则。
/// 该文件只暴露展示属性，不直接读写通讯记录或任务状态。
/// </summary>
public sealed class BatchSendTaskDetailItemViewModel : ViewModelBase
{
    public BatchSendTaskDetailItemViewModel(BatchSendTaskDetailItem item, string displayName)
    {
        TargetId = item.ToId;
        ChatType = item.ChatType;
        // TypeText reads ChatType, so ChatType must be assigned first. For example, a blank name
        // with ChatType 2 and target "g1" shows the group label followed by " g1".
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? $"{TypeText} {TargetId}" : displayName.Trim();
        Status = item.Status;
        ErrorText = string.IsNullOrWhiteSpace(item.Error) ? "-" : item.Error.Trim();
        MessageId = item.MessageId;
    }

    public string TargetId { get; }

    public int ChatType { get; }

    public string DisplayName { get; }

    public string Status { get; }

    public string ErrorText { get; }

    public string MessageId { get; }

    public string TypeText => ChatType == 2 ? L("群聊") : L("好友");

    public string StatusText => Status switch
    {
        "sent" => L("已发送"),
        "skipped" => L("已跳过"),
        "failed" => L("失败"),
        "pending" => L("等待中"),
        _ => string.IsNullOrWhiteSpace(Status) ? L("未知") : Status,
    };

    /// <summary>
    /// "pending" has no case here, so it gets the muted brush like any unknown status. The matched
    /// statuses build a new brush on every read.
    /// </summary>
    public IBrush StatusBrush => Status switch
    {
        "sent" => new SolidColorBrush(Avalonia.Media.Color.Parse("#16A34A")),
        "skipped" => new SolidColorBrush(Avalonia.Media.Color.Parse("#EA580C")),
        "failed" => new SolidColorBrush(Avalonia.Media.Color.Parse("#DC2626")),
        _ => Appearance.ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B"),
    };
}
