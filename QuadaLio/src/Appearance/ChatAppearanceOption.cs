/*
 * Holds one selectable chat appearance, with optional light and dark string lists.
 */
namespace QuadaLio.Appearance;

public sealed record ChatAppearanceOption(string Id, string Name, string[]? Light = null, string[]? Dark = null);
