namespace NorreRo.Plugin.Moments;

/// <summary>
/// Who is looking at the gallery: the guest behind the visitor, if any, and whether the
/// visitor may administer it.
/// </summary>
public sealed record Viewer(Guest? Guest, bool Admin)
{
    /// <summary>The guest behind this visitor, or 0 when there is none.</summary>
    public long Id => Guest?.Id ?? 0;

    /// <summary>An admin owns every photo; a guest owns the photos they uploaded.</summary>
    public bool Owns(Photo p) => Admin || Guest is not null && p.GuestId == Guest.Id;

    /// <summary>Approved photos are visible to everyone; unapproved ones only to their owner.</summary>
    public bool CanSee(Photo p) => p.Approved || Owns(p);
}
