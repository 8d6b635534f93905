/*
 * Immutable feature flags; init-only properties set once by GetFeaturesAsync, each false unless
 * enabled.
 */
namespace QuadaLio.Infrastructure.Calls;

public sealed class PrivateCallFeatures
{
    public bool VoiceEnabled { get; init; }

    public bool VideoEnabled { get; init; }

    public bool GomokuEnabled { get; init; }

    public bool AIAssistantEnabled { get; init; }

    public bool ChannelsEnabled { get; init; }
}
