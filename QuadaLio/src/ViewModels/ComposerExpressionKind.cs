namespace QuadaLio.ViewModels;

/// <summary>
/// Kind of an entry in the composer's expression picker.
/// </summary>
public enum ComposerExpressionKind
{
    Emoji,
    UserSticker,
    StoreSticker,
    Dice,
    RockPaperScissors,
    AddLocal
}
