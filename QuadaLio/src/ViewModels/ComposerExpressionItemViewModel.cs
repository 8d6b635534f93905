/*
 * Immutable entry for the composer's expression picker; HasImage is true for a non-blank ImageUrl,
 * and IsAddLocal marks the AddLocal kind. Payload defaults to an empty string.
 */
namespace QuadaLio.ViewModels;

public sealed class ComposerExpressionItemViewModel
{
    public ComposerExpressionItemViewModel(
        string title,
        string imageUrl,
        ComposerExpressionKind kind,
        string payload = "")
    {
        Title = title;
        ImageUrl = imageUrl;
        Kind = kind;
        Payload = payload;
    }

    public string Title { get; }

    public string ImageUrl { get; }

    public ComposerExpressionKind Kind { get; }

    public string Payload { get; }

    public bool IsAddLocal => Kind == ComposerExpressionKind.AddLocal;

    public bool HasImage => !string.IsNullOrWhiteSpace(ImageUrl);
}
