/*
 * Immutable records for guests, photos and albums, whose computed properties derive flags and
 * views from stored strings on every access.
 */
namespace NorreRo.Plugin.Moments;

public sealed record Guest(long Id, string Name, string People, string Code, long MemberId, string Table,
    string Note, bool Active, DateTime? Created, DateTime? LastSeen, long Visits, string Account,
    string Login = "", string PasswordHash = "")
{
    public IReadOnlyList<string> PeopleList => MomentsStore.SplitPeople(People);
    public string CodeShown => Codes.Shown(Code);
    /// <summary>
    /// Both values must be non-empty, so a guest built without the optional login arguments, which
    /// default to empty, reports false.
    /// </summary>
    public bool HasPassword => Login.Length > 0 && PasswordHash.Length > 0;
}

public sealed record Photo(long Id, long GuestId, string File, string View, string Thumb, string FileName, long Size,
    int Width, int Height, string Taken, string Caption, string Status, bool Featured, DateTime? Created,
    DateTime? ApprovedAt, long AlbumId = 0, string Kind = "", int Duration = 0)
{
    public bool IsVideo => Kind == "video";
    /// <summary>
    /// Status is compared exactly and case-sensitively, so any other value leaves both Approved and
    /// Pending false.
    /// </summary>
    public bool Approved => Status == "approved";
    public bool Pending => Status == "pending";
}

public sealed record Album(long Id, string Name, int Sort, bool Guests);
