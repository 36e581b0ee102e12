/*
 * Immutable tag record pairing a name with a kind string.
 */
namespace NorreRo.Plugin.Moments
{
    public sealed record Tag(long Id, string Name, string Kind);
}
