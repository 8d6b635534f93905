/*
 * Integer codes for moment content type, visibility and interaction. Each set starts at 1, so 0
 * matches none of them.
 */
namespace QuadaLio.Infrastructure.Moments;

public static class MomentContentTypes
{
    public const int Text = 1;
    public const int Image = 2;
    public const int Video = 3;
}

public static class MomentVisibilityTypes
{
    public const int Public = 1;
    public const int Private = 2;
    public const int Partial = 3;
    public const int ExcludeSome = 4;
}

public static class MomentInteractionTypes
{
    public const int Like = 1;
    public const int Comment = 2;
}
