/*
 * Links one photo to one tag, with By holding the applier's id.
 */
namespace NorreRo.Plugin.Moments
{
    public sealed record PhotoTag(long Id, long PhotoId, long TagId, long By);
}
