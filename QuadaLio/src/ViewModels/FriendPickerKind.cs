namespace QuadaLio.ViewModels;

/// <summary>
/// Which friend picker of the shell a picker scope belongs to; each kind keeps its own selection.
/// </summary>
public enum FriendPickerKind
{
    Invite,
    Card,
    Forward,
    Batch,
    Channel,
    CreateGroup,
    Moments
}
