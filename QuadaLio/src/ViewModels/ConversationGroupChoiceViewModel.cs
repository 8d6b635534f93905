/*
 * Holds one fixed option for picking a conversation group. It does not derive from ViewModelBase
 * and raises no change notifications. DisplayName puts a check mark and a space before the current
 * group's name and shows the other names unchanged.
 */
namespace QuadaLio.ViewModels;

public sealed class ConversationGroupChoiceViewModel
{
    public ConversationGroupChoiceViewModel(string groupId, string name, bool isCurrent)
    {
        GroupId = groupId;
        Name = name;
        IsCurrent = isCurrent;
    }

    public string GroupId { get; }

    public string Name { get; }

    public bool IsCurrent { get; }

    public string DisplayName => IsCurrent ? $"✓ {Name}" : Name;
}
