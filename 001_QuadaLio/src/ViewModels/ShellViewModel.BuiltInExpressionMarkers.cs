namespace QuadaLio.ViewModels;

/// <summary>
/// Built-in expression cells of the marker kinds (burst, long form, omikuji, greeting). The
/// expression panel builds no cells of these kinds (its built-ins are the emoji, the dice and rock
/// paper scissors), so no id names one and the click goes on to the emoji and sticker checks.
/// </summary>
public sealed partial class ShellViewModel
{
    public bool TrySelectBuiltInExpressionBurstMarker(string builtInId) => false;

    public bool TrySelectBuiltInExpressionLongForm(string builtInId) => false;

    public bool TrySelectBuiltInExpressionOmikujiMarker(string builtInId) => false;

    public bool TrySelectBuiltInExpressionGreetingMarker(string builtInId) => false;
}
