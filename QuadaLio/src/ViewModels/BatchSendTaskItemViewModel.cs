/*
 * Turns a BatchSendTaskSummary into the text of one row in the task list. All text is computed
 * once in the constructor, and negative counts are clamped to zero. The status label and colour
 * come from the raw status string. IsActive is the only mutable state, and it swaps three computed
 * brushes between a selected set and a default set.
 */
using System.Globalization;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Shared;
using Avalonia.Media;

namespace QuadaLio.ViewModels;

/// <summary>
/// 群发任务列表项 ViewModel，负责把任务摘要转换成左侧任务列表需要的展示数据。
/// 该文件只处理任务展示和选中高亮状态，不直接拉取网络数据或修改通讯记录。
/// </summary>
public sealed class BatchSendTaskItemViewModel : ViewModelBase
{
    /// <summary>
    /// Each selected brush is paired with a default brush, and the Background, Title and Meta
    /// properties below choose between them. Both sets are static and shared by all rows.
    /// </summary>
    private static readonly IBrush SelectedBackgroundBrush = Appearance.ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush DefaultBackgroundBrush = Brushes.Transparent;
    private static readonly IBrush SelectedTitleBrush = Brushes.White;
    private static readonly IBrush DefaultTitleBrush = Appearance.ClientAppearanceManager.GetBrush("InkBrush", "#111827");
    private static readonly IBrush SelectedMetaBrush = Appearance.ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF");
    private static readonly IBrush DefaultMetaBrush = Appearance.ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B");

    private bool _isActive;

    public BatchSendTaskItemViewModel(BatchSendTaskSummary task)
    {
        TaskId = task.Id;
        Status = task.Status;
        ContentText = ResolveContentText(task.ContentPreview, task.Content);
        CreatedAtText = FormatTime(task.CreatedAt);
        // Each count is clamped separately, so a processed value of -1 with 10 targets shows
        // "0/10".
        ProgressText = $"{Math.Max(0, task.ProcessedTargets)}/{Math.Max(0, task.TotalTargets)}";
        ResultText = $"{L("成功")} {Math.Max(0, task.SuccessCount)} · {L("跳过")} {Math.Max(0, task.SkippedCount)} · {L("失败")} {Math.Max(0, task.FailureCount)}";
        TotalTargets = Math.Max(0, task.TotalTargets);
    }

    public string TaskId { get; }

    public string Status { get; }

    public string ContentText { get; }

    public string CreatedAtText { get; }

    public string ProgressText { get; }

    public string ResultText { get; }

    public int TotalTargets { get; }

    public string StatusText => Status switch
    {
        "running" => L("发送中"),
        "completed" => L("已完成"),
        "completed_with_errors" => L("部分异常"),
        _ => string.IsNullOrWhiteSpace(Status) ? L("未知") : Status,
    };

    public IBrush StatusBrush => Status switch
    {
        "completed" => new SolidColorBrush(Avalonia.Media.Color.Parse("#16A34A")),
        "completed_with_errors" => new SolidColorBrush(Avalonia.Media.Color.Parse("#EA580C")),
        "running" => Appearance.ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF"),
        _ => Appearance.ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B"),
    };

    /// <summary>
    /// 当前选中状态。选中时切换为高亮背景与反色文字。
    /// </summary>
    public bool IsActive
    {
        get => _isActive;
        set
        {
            // The three brush properties have no setters of their own, so change notifications for
            // them are raised here. Without this, bindings would keep the old colours. This runs
            // only when SetProperty returns true.
            if (SetProperty(ref _isActive, value))
            {
                OnPropertyChanged(nameof(BackgroundBrush));
                OnPropertyChanged(nameof(TitleBrush));
                OnPropertyChanged(nameof(MetaBrush));
            }
        }
    }

    /// <summary>
    /// 选中态背景色。非选中时透明，保证浅色背景下的原始样式不变。
    /// </summary>
    public IBrush BackgroundBrush => IsActive ? SelectedBackgroundBrush : DefaultBackgroundBrush;

    /// <summary>
    /// 选中态标题文字色。非选中时为深色墨色，选中时白色。
    /// </summary>
    public IBrush TitleBrush => IsActive ? SelectedTitleBrush : DefaultTitleBrush;

    /// <summary>
    /// 选中态辅助文字色（时间/状态）。选中时为柔和淡蓝，否则为灰色。
    /// </summary>
    public IBrush MetaBrush => IsActive ? SelectedMetaBrush : DefaultMetaBrush;

    /// <summary>
    /// The preview is checked before the full content. The first value whose unwrapped text is
    /// non-blank wins. A value that is non-blank but unwraps to blank is skipped, so the next value
    /// is tried. If none qualifies, a fixed label is used.
    /// </summary>
    private static string ResolveContentText(params string?[] values)
    {
        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            var unwrapped = MessageContentNormalizer.UnwrapTextPayload(value);
            if (!string.IsNullOrWhiteSpace(unwrapped))
            {
                return unwrapped;
            }
        }

        return L("群发消息");
    }

    private static string FormatTime(DateTimeOffset? time)
    {
        if (time is null)
        {
            // A missing time shows as a dash rather than an empty cell.
            return "-";
        }

        // The time is converted to local time and its year is compared with the current local
        // year. Times in the current year omit the year, and all other times include it. The
        // invariant culture keeps the pattern identical across locales.
        var local = time.Value.ToLocalTime();
        return local.Year == DateTimeOffset.Now.Year
            ? local.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture)
            : local.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }
}
