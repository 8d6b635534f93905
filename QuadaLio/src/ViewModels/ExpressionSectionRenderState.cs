/*
 * Bundles a shell view model with a section name and a sticker pack id in one record, so an
 * expression panel can bind to a single object. Every other property forwards to the shell on each
 * read and stores nothing itself. Record equality compares the three positional values: Shell,
 * Section and StickerPackId.
 */
using System.Collections.ObjectModel;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Media;

namespace QuadaLio.ViewModels;

public sealed record ExpressionSectionRenderState(ShellViewModel Shell, string Section, string StickerPackId)
{
    /// <summary>
    /// These forwarding getters keep no copies, and the record raises no change notifications of
    /// its own. Any updates a bound view sees must come from the shell's own notifications.
    /// </summary>
    public bool IsExpressionUploadActive => Shell.IsExpressionUploadActive;
    public double ExpressionUploadProgress => Shell.ExpressionUploadProgress;
    public string ExpressionUploadText => Shell.ExpressionUploadText;
    public string ExpressionUploadProgressText => Shell.ExpressionUploadProgressText;
    public bool IsStickerPackDownloadPromptVisible => Shell.IsStickerPackDownloadPromptVisible;
    public bool IsStickerPackDownloading => Shell.IsStickerPackDownloading;
    public double StickerPackDownloadProgress => Shell.StickerPackDownloadProgress;
    public string StickerPackDownloadProgressText => Shell.StickerPackDownloadProgressText;
    public string SelectedStickerPackName => Shell.SelectedStickerPackName;
    public bool IsUserExpressionPreviewOpen => Shell.IsUserExpressionPreviewOpen;
    public ComposerExpressionItemViewModel PreviewExpressionItem => Shell.PreviewExpressionItem;
    public RelayCommand DownloadSelectedStickerPackCommand => Shell.DownloadSelectedStickerPackCommand;
    public ObservableCollection<ComposerExpressionItemViewModel> CommonEmojiItems => Shell.CommonEmojiItems;
    public ObservableCollection<ComposerExpressionItemViewModel> BuiltInEmojiItems => Shell.BuiltInEmojiItems;
    public ObservableCollection<ComposerExpressionItemViewModel> MyExpressionItems => Shell.MyExpressionItems;
    public ObservableCollection<ComposerExpressionItemViewModel> SelectedStickerPackItems => Shell.SelectedStickerPackItems;
    /// <summary>
    /// The emoji section's two rows as its template names them: "frequent" (the common emoji)
    /// above "all emoji" (the full set).
    /// </summary>
    public ObservableCollection<ComposerExpressionItemViewModel> ComposerToolbarItems => Shell.CommonEmojiItems;
    /// <summary>
    /// Returns the very same collection as BuiltInEmojiItems, just as ComposerToolbarItems returns
    /// CommonEmojiItems, so a change made through either name shows under both.
    /// </summary>
    public ObservableCollection<ComposerExpressionItemViewModel> ComposerExpressionItems => Shell.BuiltInEmojiItems;
}
