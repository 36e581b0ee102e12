/*
 * Adds a gallery entry and a sign-out entry to the header menu, but only for a signed-in member
 * whose guest record is active; everyone else gets an empty list.
 */
namespace NorreRo.Plugin.Moments;

public static class MomentsMenu
{
    public static void Configure(IPluginBuilder b)
    {
        b.Menu(new PluginMenuProvider(async (ctx, menu, ct) =>
        {
            // Other menus and anonymous visitors get no entries before any data lookup.
            if (menu != "header" || ctx.Member is null) return [];

            var guest = await new MomentsStore(ctx.Data).GuestOfMemberAsync(ctx.Member.Id, ctx.Member.Email, ct);
            if (guest is null || !guest.Active) return [];

            List<MenuEntry> children =
            [
                new(ctx.T("moments.allPhotos"), "/moments?alle=1") { Icon = "photo", Order = 1 },
            ];

            // Upload appears only while the guestUpload setting is on; Orders 1 to 3 keep the
            // sequence either way.
            if (ctx.Settings.GetBool("guestUpload"))
                children.Add(new MenuEntry(ctx.T("moments.uploadPhotos"), "/moments/hochladen")
                    { Icon = "camera-plus", Order = 2 });

            children.Add(new MenuEntry(ctx.T("moments.myPhotos"), "/moments/meine")
                { Icon = "user-heart", Order = 3 });

            return
            [
                new MenuEntry(MomentsSettings.Menu(ctx), "/moments")
                {
                    Icon = "photo-heart",
                    Order = 900,
                    Children = children,
                },
                new MenuEntry(ctx.T("moments.signOut"), "/moments/abmelden") { Icon = "logout", Order = 999 },
            ];
        }));
    }
}
