/*
 * Serves the guest side of a photo gallery: sign-in by code, link or password, the photo grid with
 * albums, filters and endless scrolling, one photo's page with its hearts, tags and comments,
 * uploads, and the image, video and download endpoints. Configure binds each path to a handler,
 * and every handler that shows content first calls ViewerAsync, then refuses or sends to sign-in
 * when it returns null. Listings come from one process-wide Snapshot that SnapshotAsync rebuilds
 * when the store's version or counts change or after sixty seconds. ListingAsync then filters and
 * sorts that snapshot per request with a Filter parsed from the query string. Pages are built as
 * HTML strings and wrapped by Frame. Posts on a photo redirect back with an ok code that Notice
 * turns into a message, and they carry the filter in a hidden q field so prev/next stay in the
 * same list.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Moments;

// The guest area of one gallery: the routes below /moments, declared in `Configure`. Every handler works per request;
// only the snapshot the listings are computed from is kept between requests.
//
// Authorisation is one place: `ViewerAsync` maps the signed-in member to a guest, and every list/photo/image read below is
// that guest's. Apart from the sign-in pages, nothing under `/moments` is read anonymously.

/// <summary>The guest area of one gallery; see the comment in this file's body for the contract.</summary>
public static class MomentsPublic
{
    /// <summary>The root path of the guest area.</summary>
    public const string Base = "/moments";

    /// <summary>How many photos one page of the overview holds.</summary>
    public const int PageSize = 48;

    // The snapshot the listings are computed from: reused while the store's version and counts are unchanged and it is younger than SnapshotAge.
    private static readonly TimeSpan SnapshotAge = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Shared by every request in the process, not kept per viewer: it holds only approved photos
    /// and their counts, and each request narrows it with its own Filter and Viewer. It stays null
    /// until the first listing is asked for. SnapshotAsync replaces the whole record instead of
    /// changing its lists, so a request still holding the previous record keeps reading one
    /// consistent set.
    /// </summary>
    private static Snapshot? _snapshot;

    /// <summary>
    /// Registers every route of the guest area under Base with one of three option sets. The braced
    /// segments ({code}, {id}, {size}) are read back in the handlers with ctx.Request.R under the
    /// same names. The photo and upload pages take both their page views and their posts on one
    /// route with antiforgery on. The sign-in route takes posts only and, like the link and
    /// sign-out pages, sets no antiforgery option, so the link page's self-submitting form carries
    /// no token.
    /// </summary>
    public static void Configure(IPluginBuilder b)
    {
        // forms sets no Methods, so the handlers on it (PhotoAsync, UploadAsync) branch on
        // ctx.Request.IsPost to tell a page view from a post. The 600 posts per minute is a
        // per-route limit handed to the host.
        var forms = new PublicRouteOptions { Antiforgery = true, DefaultLanguageOnly = true, PostsPerMinute = 600 };
        var get = new PublicRouteOptions { Methods = PluginMethod.Get, DefaultLanguageOnly = true };
        var post = new PublicRouteOptions { Methods = PluginMethod.Post, DefaultLanguageOnly = true, PostsPerMinute = 600 };
        b.Route(Base, GalleryAsync, get);
        b.Route(Base + "/anmelden", CodeAsync, post);
        b.Route(Base + "/z/{code}", LinkAsync, get);
        b.Route(Base + "/abmelden", SignOutAsync, get);
        b.Route(Base + "/foto/{id}", PhotoAsync, forms);
        b.Route(Base + "/hochladen", UploadAsync, forms);
        b.Route(Base + "/meine", MineAsync, get);
        b.Route(Base + "/bild/{id}/{size}", ImageAsync, get);
        b.Route(Base + "/download/{id}", DownloadAsync, get);
        b.Route(Base + "/video/{id}", VideoAsync, get);
        b.Route(Base + "/karten", MomentsCards.PageAsync, get);
    }

    /// <summary>
    /// The viewer: the signed-in member as the active guest of this gallery, an admin without a guest, or null when neither applies.
    /// </summary>
    public static async Task<Viewer?> ViewerAsync(IPluginContext ctx, MomentsStore store, CancellationToken ct)
    {
        // Admin rights come from ctx.User and guest status from the signed-in member, so the two
        // are checked separately. A member whose guest exists but is not Active counts as having
        // no guest. An admin then still gets Viewer(null, true), and anyone else gets null, which
        // callers turn into a sign-in page, a 403 or a 404.
        var admin = ctx.User?.IsAdmin == true;
        if (ctx.Member != null && await store.GuestOfMemberAsync(ctx.Member.Id, ctx.Member.Email, ct) is { Active: true } g)
            return new Viewer(g, admin);
        return admin ? new Viewer(null, true) : null;
    }

    /// <summary>A `zurueck` target may only point back INSIDE this gallery, and may not carry a URL scheme.</summary>
    internal static string SafeBack(string? s)
    {
        var v = (s ?? "").Trim();
        return v.Length > 0 && v.Length < 300 && (v == Base || v.StartsWith(Base + "/", StringComparison.Ordinal) || v.StartsWith(Base + "?", StringComparison.Ordinal)) && !v.Contains("//", StringComparison.Ordinal) && !v.Contains('\\') && !v.StartsWith(Base + "/z/", StringComparison.Ordinal) ? v : "";
    }

    static async Task<PluginResult> CodeAsync(IPluginContext ctx, CancellationToken ct)
    {
        // The target is checked once here and then handed unchanged to LoginPage and SignInAsync,
        // so every branch below redisplays with, or redirects to, the same checked value.
        var back = SafeBack(ctx.Request.F("zurueck"));
        // Only the username-and-password form sends these fields.
        var withPassword = ctx.Request.F("benutzer").Length > 0 || ctx.Request.F("passwort").Length > 0;
        // Clipped by M.Line to 40 characters, the same as the field's maxlength, so a failed
        // attempt can refill the username field. The password is never passed back to the page.
        var typedLogin = M.Line(ctx.Request.F("benutzer"), 40);

        var store = new MomentsStore(ctx.Data);
        // The throttle is asked before any store lookup, so a blocked client gets the tooMany page
        // without a guest being looked up. Every failing path below calls Throttle.Miss, and a
        // successful sign-in never does. The second argument comes from
        // MomentsSettings.StrongCodesAsync and is passed to the throttle as it stands.
        if (Throttle.Blocked(ctx.Request, await MomentsSettings.StrongCodesAsync(ctx, store, ct)))
            return LoginPage(ctx, ctx.T("moments.login.tooMany"), back, false, withPassword, typedLogin);

        // The username-and-password form, when the gallery allows it.
        if (withPassword && MomentsSettings.PasswordLogin(ctx))
        {
            // A wrong password, an unknown username, a guest without a password and an inactive
            // guest all end on the same wrongPassword page, so the response doesn't tell these
            // cases apart. Passwords.CleanLogin may give null, which becomes '' and finds no
            // guest. When the password fields are sent but the gallery has password login off,
            // control falls through to the code branch below.
            var password = ctx.Request.F("passwort");
            var g2 = await store.GuestByLoginAsync(Passwords.CleanLogin(typedLogin) ?? "", ct);
            var ok = false;
            if (g2 is { HasPassword: true })
                ok = Passwords.Verify(password, g2.PasswordHash);
            else
                Passwords.Waste(password);
            // A correct password is not enough on its own: a deactivated guest is refused in the
            // same way. The redisplayed page keeps the password form open (the true argument) and
            // refills the username.
            if (!ok || g2 is not { Active: true })
            {
                Throttle.Miss(ctx.Request);
                return LoginPage(ctx, ctx.T("moments.login.wrongPassword"), back, false, true, typedLogin);
            }
            return await SignInAsync(ctx, store, g2, back, ct);
        }

        // Personalised QR code:
        if (!MomentsSettings.CodeLogin(ctx))
            return LoginPage(ctx, ctx.T("moments.login.usePassword"), back);
        // Codes.Normalize turns the typed text into the form the store is searched with. The raw
        // text is kept separately so the code form can show it back exactly as it was typed.
        var typed = ctx.Request.F("code");
        var code = Codes.Normalize(typed);
        // An unknown code and an inactive guest's code are refused alike. link=1 marks a post from
        // LinkAsync's self-submitting page: the message is then badLink and the code field stays
        // empty, since the visitor never typed the code. From the code form, the typed text,
        // clipped to 40 characters, is put back in the field.
        if (await store.GuestByCodeAsync(code, ct) is not { Active: true } g)
        {
            Throttle.Miss(ctx.Request);
            var link = ctx.Request.F("link") == "1";
            return LoginPage(ctx, ctx.T(link ? "moments.login.badLink" : "moments.login.unknownCode"), back, false, false, "", link ? "" : M.Line(typed, 40));
        }

        return await SignInAsync(ctx, store, g, back, ct);
    }

    // A personalised QR code opens /moments/z/<code> which can't sign in on its own -- a proxy could have fetched it. This page signs in
    // with a self-submitting form, which a proxy doesn't do.
    static async Task<PluginResult> LinkAsync(IPluginContext ctx, CancellationToken ct)
    {
        // When code login is off, the link page only points to the password form, with no target.
        // An empty normalized code counts as a broken link and gets badLink at once, without a
        // store lookup.
        if (!MomentsSettings.CodeLogin(ctx))
            return LoginPage(ctx, ctx.T("moments.login.usePassword"), "");
        var code = Codes.Normalize(ctx.Request.R("code"));
        if (code.Length is 0)
            return LoginPage(ctx, ctx.T("moments.login.badLink"), "");
        // A member already signed in as exactly this guest's account (the same member id and,
        // ignoring case, the same address) skips the form and goes straight to the gallery. Every
        // other visitor, including a member signed in as someone else, gets the form, and its post
        // runs the full sign-in in CodeAsync.
        if (ctx.Member != null && await new MomentsStore(ctx.Data).GuestByCodeAsync(code, ct) is { } g2 && g2.Active && ctx.Member.Id == g2.MemberId
            && string.Equals(ctx.Member.Email, g2.Account, StringComparison.OrdinalIgnoreCase))
            return PluginResult.Redirect(Base);

        // The code goes through M.H into a hidden field and is posted to /anmelden together with
        // link=1. The inline script submits the form as soon as it runs, and the button stays for
        // a browser that doesn't run it.
        var body = "<div class=\"mo-login\"><p class=\"mo-kicker\">" + M.H(MomentsSettings.Event(ctx)) + "</p><h1 class=\"mo-login-title\">" + M.H(MomentsSettings.GalleryTitle(ctx)) + "</h1>"
            + "<form method=\"post\" action=\"" + Base + "/anmelden\" class=\"mo-code\" data-mo-link><input type=\"hidden\" name=\"code\" value=\"" + M.H(code) + "\"><input type=\"hidden\" name=\"link\" value=\"1\">"
            + "<p class=\"mo-login-intro\" role=\"status\">" + ctx.T("moments.link.wait") + "</p><button class=\"mo-btn\" type=\"submit\"><i class=\"ti ti-door-enter\" aria-hidden=\"true\"></i> " + ctx.T("moments.link.go") + "</button></form></div>"
            + "<script>(function(){var f=document.querySelector('[data-mo-link]');if(f)f.submit()})()</script>";
        // no-store keeps the page that holds the code out of caches. no-referrer stops the browser
        // from sending this URL, code included, as the Referer of later requests.
        return Frame(ctx, body, MomentsSettings.GalleryTitle(ctx)).WithHeader("Cache-Control", "no-store").WithHeader("Referrer-Policy", "no-referrer");
    }

    /// <summary>
    /// Signs a guest (by code or by username and password) in as the member account bound to them -- inviting an account
    /// first when there is none -- and sends them back to the gallery.
    /// </summary>
    static async Task<PluginResult> SignInAsync(IPluginContext ctx, MomentsStore store, Guest g, string back, CancellationToken ct)
    {
        // The member stored on the guest is used only while its address still matches the guest's
        // account, ignoring case; otherwise the account is looked up by the guest's address. In
        // both cases an inactive account stops the sign-in with the locked message before anything
        // is written.
        MemberAccount? account = null;
        if (g.MemberId > 0 && g.Account.Length > 0 && await ctx.Members.FindAsync(g.MemberId, ct) is { } bound
            && string.Equals(bound.Email, g.Account, StringComparison.OrdinalIgnoreCase))
            account = bound;

        if (account == null && g.Account.Length > 0)
            account = await ctx.Members.FindByEmailAsync(g.Account, ct);
        if (account is { IsActive: false })
            return LoginPage(ctx, ctx.T("moments.login.locked"), back);
        if (account == null)
        {
            // A guest with an address gets an invitation to it; a guest without one first gets a throwaway address.
            var email = g.Account;
            // A guest with no address gets 'gast-' plus twelve lowercase hex digits from six
            // random bytes, at the reserved .invalid domain, and InviteAsync is then called with
            // that address.
            if (email.Length is 0)
            {
                var fresh = "gast-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6)).ToLowerInvariant() + "@moments.invalid";
                // The update matches only while the guest's account is still empty or null. If two
                // sign-ins of the same guest run at once, only the first address is stored. The
                // re-read then returns the stored address, and the local copy of g is replaced, so
                // the invitation and the rebind below both use the address that was kept.
                await store.Guests.UpdateWhereAsync(DataQuery.Everything.Eq("id", g.Id).Either(new DataFilter("account", DataOp.Equal, ""), new DataFilter("account", DataOp.IsNull, null)), new() { ["account"] = fresh }, ct);
                email = (await store.GuestAsync(g.Id, ct))?.Account is { Length: > 0 } kv ? kv : fresh;
                g = g with { Account = email };
            }
            var invited = await ctx.Members.InviteAsync(email, g.Name, Base, ct);
            // InviteAsync may return no account, so the address is looked up once more. The
            // sign-in is given up with the failed message only when that lookup fails too, and the
            // invitation's Status is logged.
            account = invited.Account ?? await ctx.Members.FindByEmailAsync(email, ct);
            if (account == null)
            {
                ctx.Log($"Konto für Gast {g.Id} konnte nicht angelegt werden: {invited.Status}");
                return LoginPage(ctx, ctx.T("moments.login.failed"), back);
            }
        }
        // Bound to another account, or shared with other guests: rebind to the account the person is signing in as.
        if (g.MemberId != account.Id || !string.Equals(g.Account, account.Email, StringComparison.OrdinalIgnoreCase) || (await store.GuestsWithMemberAsync(account.Id, ct)).Count > 1)
            await store.BindAsync(g.Id, account.Id, account.Email, ct);
        // The host refuses a sign-in to an account with two-factor enabled. The card is this guest's credential, so the
        // second factor is removed and the sign-in tried once more.
        try
        {
            // The rebind above runs before the session is made, so the guest row already names
            // this account. It also runs when more than one guest points at the same account.
            // rotateSession: true asks the host for a fresh session rather than reusing the one
            // the request came with.
            await ctx.Members.SignInAsync(account, rotateSession: true, ct);
        }
        catch (InvalidOperationException e)
        {
            // The second factor is reset only for an account that has two-factor enabled. Any
            // other refusal, or a host that refuses or lacks the reset, ends on the refused page
            // with a log line. After a reset the sign-in is tried exactly once more, and a second
            // refusal ends the same way.
            var healed = account.TwoFactorEnabled && await ResetTwoFactorAsync(ctx, account.Id, ct);
            if (!healed)
            {
                ctx.Log($"Anmeldung von Gast {g.Id} abgelehnt: {e.Message}");
                return LoginPage(ctx, ctx.T("moments.login.refused"), back);
            }
            ctx.Log($"Zweiter Faktor am Konto von Gast {g.Id} entfernt – der Zugang des Haushalts ist der Code.");
            try { await ctx.Members.SignInAsync(account, rotateSession: true, ct); }
            catch (InvalidOperationException e2)
            {
                ctx.Log($"Anmeldung von Gast {g.Id} abgelehnt: {e2.Message}");
                return LoginPage(ctx, ctx.T("moments.login.refused"), back);
            }
        }
        // Visit statistics are written only after a successful sign-in. last_seen gets the UTC
        // time, and visits goes up by one through the store's increment rather than a
        // read-then-write.
        await store.Guests.UpdateAsync(g.Id, new() { ["last_seen"] = DateTime.UtcNow }, ct);
        await store.Guests.IncrementAsync(g.Id, "visits", 1, ct: ct);
        // With no checked target, the guest lands on the gallery with willkommen=1, which
        // GalleryAsync reads to greet them with welcomeName instead of hello.
        return PluginResult.Redirect(back.Length > 0 ? back : Base + "?willkommen=1");
    }

    static async Task<PluginResult> SignOutAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Only a member who is a guest of this gallery is signed out; an admin or any other member
        // keeps the session. Everyone is redirected to the site root with the signedOut message
        // either way.
        if (ctx.Member != null && await new MomentsStore(ctx.Data).GuestOfMemberAsync(ctx.Member.Id, ctx.Member.Email, ct) != null)
            await ctx.Members.SignOutAsync(ct);
        return PluginResult.Redirect("/", ctx.T("moments.login.signedOut"));
    }

    /// <summary>Wraps a page body in the gallery's styles and section. Shared by every page here.</summary>
    internal static PluginResult Frame(IPluginContext ctx, string body, string title)
        => PluginResult.Page("<style>" + CSS + "</style>" + "<section class=\"section mo\"><div class=\"container\">" + body + "</div></section>", title);

    /// <summary>
    /// The gallery's whole stylesheet, inlined by Frame into every page. Every rule is scoped under
    /// .mo, or under .mo-block for the entrance block on an ordinary page. Colours come from custom
    /// properties that fall back first to the moments theme variables, then to the site's
    /// variables, then to fixed values. The breakpoints at 760, 600, 440 and 360 pixels collapse
    /// the photo detail to one column, put the grid edge to edge in three columns, hide the photo
    /// count and let the sort buttons share a narrow line.
    /// </summary>
    private const string CSS = """
.mo{--mo-accent:var(--moments-accent,var(--accent,#8f6747));--mo-line:var(--line,rgba(0,0,0,.12));--mo-soft:var(--bg-alt,#f5efe7);--mo-muted:var(--muted,#6f6259);--mo-ink:var(--ink,#2b211b);--mo-card:var(--moments-card,var(--bg,#fff));--mo-on-accent:var(--moments-on-accent,var(--btn-text,#fff));--mo-gutter:var(--moments-gutter,24px)}
.mo .mo-kicker{font-size:12.5px;font-weight:600;letter-spacing:.16em;text-transform:uppercase;color:var(--mo-accent);margin:0 0 6px}
.mo .mo-kicker a{color:inherit;text-decoration:none}.mo .mo-kicker a:hover{text-decoration:underline}
.mo .mo-head{display:flex;justify-content:space-between;align-items:flex-end;gap:16px;margin-bottom:22px}
.mo .mo-head h1{margin:0;font-size:clamp(1.7rem,4vw,2.5rem);overflow-wrap:anywhere}
.mo .mo-me{display:inline-flex;align-items:center;gap:10px;color:inherit;font-size:14px;font-weight:600;text-decoration:none;padding:4px 14px 4px 4px;border:1px solid var(--mo-line);border-radius:999px;background:color-mix(in srgb,var(--mo-card) 60%,transparent);flex:none}
.mo .mo-avatar{width:36px;height:36px;border-radius:50%;background:var(--mo-accent);color:var(--mo-on-accent);display:inline-grid;place-items:center;font-size:13px;font-weight:700;letter-spacing:.04em;flex:none}
.mo .mo-avatar.small{width:30px;height:30px;font-size:11.5px}
.mo .mo-muted{color:var(--mo-muted)}.mo .small{font-size:13.5px}
.mo .mo-btn{display:inline-flex;align-items:center;justify-content:center;gap:8px;padding:11px 22px;border-radius:999px;border:1.5px solid var(--mo-accent);background:var(--mo-accent);color:var(--mo-on-accent);font:inherit;font-size:15px;font-weight:600;line-height:1.2;text-decoration:none;cursor:pointer;white-space:nowrap}
.mo .mo-btn:hover{filter:brightness(1.08)}
.mo .mo-btn.ghost{background:transparent;color:var(--mo-accent)}.mo .mo-btn.ghost:hover{background:color-mix(in srgb,var(--mo-accent) 9%,transparent);filter:none}
.mo .mo-btn.danger{border-color:#b3261e;background:#b3261e;color:#fff}.mo .mo-btn.ghost.danger{background:transparent;color:#b3261e}
.mo .mo-btn .ti{font-size:18px}
.mo .mo-alert{padding:12px 16px;border-radius:12px;background:var(--mo-soft);border:1px solid var(--mo-line);margin:0 0 18px}
.mo .mo-alert.ok{background:#e7f4ea;border-color:#b9dcc2;color:#1d5b2c}.mo .mo-alert.bad{background:#fbe9e7;border-color:#efc2bc;color:#8c1d18}
.mo .mo-alert a{color:inherit;font-weight:600}

/* sign-in: one card, one field */
.mo .mo-login{max-width:480px;margin:24px auto 40px;padding:34px 30px;border-radius:20px;background:var(--mo-card);border:1px solid var(--mo-line);box-shadow:0 18px 44px rgba(40,24,12,.10);text-align:center}
.mo .mo-login-title{margin:0 0 10px;font-size:clamp(1.8rem,5vw,2.4rem)}
.mo .mo-login-intro{color:var(--mo-muted);margin:0 0 22px}
.mo .mo-code{display:grid;gap:12px;text-align:left}
.mo .mo-code label{font-size:13px;font-weight:600;letter-spacing:.08em;text-transform:uppercase;color:var(--mo-muted)}
.mo .mo-code-input{font:inherit;font-size:1.6rem;letter-spacing:.22em;text-transform:uppercase;text-align:center;padding:14px 12px;border-radius:14px;border:1.5px solid var(--mo-line);background:var(--mo-card);width:100%;box-sizing:border-box;color:var(--mo-ink)}
.mo .mo-code-input:focus{outline:none;border-color:var(--mo-accent);box-shadow:0 0 0 4px color-mix(in srgb,var(--mo-accent) 18%,transparent)}
.mo .mo-code .mo-btn{padding:14px;font-size:16px}
.mo .mo-text-input{font:inherit;font-size:16px;padding:12px 14px;border-radius:12px;border:1.5px solid var(--mo-line);background:var(--mo-card);width:100%;box-sizing:border-box;color:var(--mo-ink)}
.mo .mo-text-input:focus{outline:none;border-color:var(--mo-accent);box-shadow:0 0 0 4px color-mix(in srgb,var(--mo-accent) 18%,transparent)}
.mo .mo-qr-hint{display:flex;gap:12px;align-items:flex-start;text-align:left;margin:18px 0 0;padding:14px 16px;border-radius:14px;background:var(--mo-soft);font-size:14.5px;line-height:1.45;color:var(--mo-ink)}
.mo .mo-qr-hint .ti{font-size:30px;color:var(--mo-accent);flex:none;line-height:1}
.mo .mo-alt{margin-top:18px;text-align:left}.mo .mo-alt summary{cursor:pointer;color:var(--mo-accent);font-weight:600;text-align:center;padding:6px 0}
.mo .mo-alt .mo-code{margin-top:10px}

/* welcome */
.mo .mo-welcome{display:flex;justify-content:space-between;align-items:center;gap:20px;padding:22px 26px;border-radius:18px;background:var(--mo-soft);margin-bottom:26px}
.mo .mo-welcome h2{margin:0 0 6px;font-size:1.45rem}.mo .mo-welcome p{margin:0}
.mo .mo-table{margin-top:10px!important;color:var(--mo-accent)}
.mo .mo-welcome-actions{display:flex;gap:10px;flex-wrap:wrap;flex:none}.mo .mo-welcome-actions.left{margin-bottom:20px}

/* highlights: a row that scrolls sideways */
.mo .mo-highlights{margin-bottom:26px}.mo .mo-highlights h2{font-size:1.15rem;margin:0 0 12px;display:flex;align-items:center;gap:8px}
.mo .mo-strip{display:grid;grid-auto-flow:column;grid-auto-columns:minmax(200px,240px);gap:12px;overflow-x:auto;scroll-snap-type:x mandatory;padding-bottom:6px}
.mo .mo-strip .mo-tile{aspect-ratio:4/5;scroll-snap-align:start;border-radius:14px}

/* the start page with albums: big cards in the hosts' order, then people and keywords */
.mo .mo-section{margin:0 0 28px}.mo .mo-section > h2{font-size:1.15rem;margin:0 0 12px}
.mo .mo-albums{display:grid;grid-template-columns:repeat(auto-fill,minmax(230px,1fr));gap:16px}
.mo .mo-album{display:block;border-radius:16px;overflow:hidden;background:var(--mo-card);border:1px solid var(--mo-line);color:inherit;text-decoration:none;box-shadow:0 6px 18px rgba(40,24,12,.06);transition:transform .2s,box-shadow .2s}
.mo .mo-album:hover{transform:translateY(-2px);box-shadow:0 12px 26px rgba(40,24,12,.12)}
.mo .mo-album-cover{display:grid;place-items:center;aspect-ratio:4/3;background:var(--mo-soft);overflow:hidden}
.mo .mo-album-cover img{width:100%;height:100%;object-fit:cover;display:block}.mo .mo-album-cover .ti{font-size:44px;color:var(--mo-accent);opacity:.6}
.mo .mo-album-text{display:grid;gap:2px;padding:12px 16px 14px}.mo .mo-album-text strong{font-size:1.08rem}.mo .mo-album-text small{color:var(--mo-muted);font-size:13px}
.mo .mo-chiprow{display:flex;flex-wrap:wrap;gap:8px;margin:0}

/* the stream: what is loaded while scrolling */
.mo .mo-more{display:flex;justify-content:center;align-items:center;gap:10px;padding:26px 0;color:var(--mo-muted);font-size:14px}
.mo .mo-more.mo-more-error{color:#8c1d18}
.mo .mo-more-retry{font:inherit;font-size:14px;font-weight:600;line-height:1.35;color:inherit;background:transparent;border:1.5px solid currentColor;border-radius:999px;padding:10px 18px;cursor:pointer;text-align:center;max-width:100%}
.mo .mo-spin{width:18px;height:18px;border-radius:50%;border:2.5px solid var(--mo-line);border-top-color:var(--mo-accent);animation:mo-spin .8s linear infinite}
@keyframes mo-spin{to{transform:rotate(360deg)}}

/* the bar and the chips */
.mo .mo-bar{display:flex;justify-content:space-between;align-items:center;gap:12px;margin-bottom:12px;flex-wrap:wrap}
.mo .mo-seg{display:inline-flex;border:1px solid var(--mo-line);border-radius:999px;padding:3px;background:var(--mo-card)}
.mo .mo-seg a{padding:7px 14px;border-radius:999px;color:inherit;text-decoration:none;font-size:14px;font-weight:600}
.mo .mo-seg a.on{background:var(--mo-accent);color:var(--mo-on-accent)}
.mo .mo-count{color:var(--mo-muted);font-size:14px}
.mo .mo-filters,.mo .mo-active,.mo .mo-chiprow{display:flex;flex-wrap:wrap;gap:8px;margin-bottom:12px}
.mo .mo-filters{margin-bottom:20px}
.mo .mo-chip{display:inline-flex;align-items:center;gap:6px;padding:6px 13px;border-radius:999px;border:1px solid var(--mo-line);background:var(--mo-card);color:inherit;text-decoration:none;font-size:14px;line-height:1.3;white-space:nowrap}
.mo .mo-chip small{color:var(--mo-muted);font-size:12px}
.mo .mo-chip.person{border-color:color-mix(in srgb,var(--mo-accent) 35%,transparent);background:color-mix(in srgb,var(--mo-accent) 7%,var(--mo-card))}
.mo .mo-chip.on{background:var(--mo-accent);border-color:var(--mo-accent);color:var(--mo-on-accent)}.mo .mo-chip.on small{color:var(--mo-on-accent)}
.mo .mo-chip a{color:inherit;text-decoration:none;display:inline-flex;align-items:center;gap:6px}
.mo .mo-chip form{display:inline-flex;margin:0}.mo .mo-chip button{display:inline-grid;place-items:center;min-width:32px;min-height:32px;margin:-7px -11px -7px -6px;border:0;border-radius:50%;background:none;padding:0;cursor:pointer;color:var(--mo-muted);font-size:15px;line-height:1}

/* the grid: square tiles, an hour heading across the row */
.mo .mo-grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(160px,1fr));gap:8px}
.mo .mo-hour{grid-column:1/-1;margin:14px 0 2px;font-size:.95rem;font-weight:600;letter-spacing:.12em;text-transform:uppercase;color:var(--mo-accent)}
.mo .mo-hour:first-child{margin-top:0}
.mo .mo-tile{position:relative;display:block;aspect-ratio:1;border-radius:10px;overflow:hidden;background:var(--mo-soft)}
.mo .mo-tile img{width:100%;height:100%;object-fit:cover;display:block;transition:transform .35s}
.mo .mo-tile:hover img{transform:scale(1.04)}
.mo .mo-tile-meta{position:absolute;left:0;right:0;bottom:0;display:flex;gap:10px;padding:18px 8px 6px;background:linear-gradient(transparent,rgba(0,0,0,.55));color:#fff;font-size:12.5px;font-weight:600}
.mo .mo-tile-meta span{display:inline-flex;align-items:center;gap:3px}
.mo .mo-tile-play{position:absolute;right:6px;top:6px;display:inline-flex;align-items:center;gap:4px;padding:3px 8px;border-radius:999px;background:rgba(0,0,0,.62);color:#fff;font-size:12px;font-weight:600;font-variant-numeric:tabular-nums}
.mo .mo-tile-badge{position:absolute;left:6px;top:6px;padding:3px 8px;border-radius:999px;background:rgba(255,255,255,.92);color:var(--mo-ink);font-size:11.5px;font-weight:600}
.mo .mo-empty{display:grid;justify-items:center;gap:10px;padding:50px 20px;border:2px dashed var(--mo-line);border-radius:18px;text-align:center;color:var(--mo-muted)}
.mo .mo-empty > .ti{font-size:42px;color:var(--mo-accent)}.mo .mo-empty p{margin:0}
.mo .mo-pager{display:flex;justify-content:center;align-items:center;gap:16px;margin-top:26px}

/* one photo */
.mo .mo-back{display:flex;justify-content:space-between;align-items:center;margin:0 0 12px}
.mo .mo-back a{color:var(--mo-accent);text-decoration:none;font-weight:600;display:inline-flex;align-items:center;gap:4px}
.mo .mo-pos{color:var(--mo-muted);font-size:14px}
.mo .mo-stage{position:relative;margin:0 0 22px;background:#16120f;border-radius:16px;display:grid;grid-template-columns:minmax(0,1fr);place-items:center;min-height:240px;overflow:hidden;touch-action:pan-y}
.mo .mo-stage video{display:block;min-width:0;max-width:100%;max-height:78vh;width:auto;height:auto;background:#000}
.mo .mo-stage img{display:block;min-width:0;max-width:100%;max-height:78vh;width:auto;height:auto;object-fit:contain}
.mo .mo-nav{position:absolute;top:50%;transform:translateY(-50%);width:46px;height:46px;border-radius:50%;background:rgba(255,255,255,.88);color:#222;display:grid;place-items:center;text-decoration:none;font-size:24px;box-shadow:0 4px 14px rgba(0,0,0,.25)}
.mo .mo-nav.prev{left:12px}.mo .mo-nav.next{right:12px}
.mo .mo-detail{display:grid;grid-template-columns:minmax(0,1.1fr) minmax(0,1fr);gap:28px;align-items:start}
.mo .mo-by{display:flex;gap:12px;align-items:center;margin-bottom:12px}.mo .mo-by small{display:block;color:var(--mo-muted)}
.mo .mo-caption{font-size:1.12rem;margin:0 0 14px}
.mo .mo-in-album{margin:-4px 0 12px;color:var(--mo-muted);font-size:14px;display:flex;align-items:center;gap:6px}.mo .mo-in-album a{color:var(--mo-accent);font-weight:600;text-decoration:none}
.mo .mo-actions{display:flex;flex-wrap:wrap;gap:10px;align-items:center;margin-bottom:14px}
.mo .mo-inline{display:inline;margin:0}
.mo .mo-heart{display:inline-flex;align-items:center;gap:8px;padding:10px 20px;border-radius:999px;border:1.5px solid var(--mo-line);background:var(--mo-card);font:inherit;font-weight:600;font-size:15px;cursor:pointer;color:inherit}
.mo .mo-heart .ti{font-size:20px;color:#c2185b}.mo .mo-heart.on{border-color:#f3b6cb;background:color-mix(in srgb,#c2185b 8%,var(--mo-card))}
.mo .mo-confirm{position:relative}.mo .mo-confirm summary{list-style:none}.mo .mo-confirm summary::-webkit-details-marker{display:none}
.mo .mo-confirm[open] form{position:absolute;z-index:5;top:calc(100% + 6px);left:0;min-width:240px;padding:14px;border-radius:14px;background:var(--mo-card);border:1px solid var(--mo-line);box-shadow:0 12px 30px rgba(0,0,0,.15)}
.mo .mo-confirm form p{margin:0 0 10px}
.mo .mo-edit{margin-bottom:14px}.mo .mo-edit summary{cursor:pointer;color:var(--mo-accent);font-weight:600}
/* a field and its button: side by side while both fit; on a phone the field on a line of its own and the button full width under it */
.mo .mo-row{display:flex;flex-wrap:wrap;gap:8px;margin-top:10px}
.mo .mo-row input,.mo .mo-comment-form textarea{min-width:0;font:inherit;font-size:16px;padding:10px 14px;border-radius:12px;border:1.5px solid var(--mo-line);background:var(--mo-card);color:var(--mo-ink);box-sizing:border-box}
.mo .mo-row input:focus,.mo .mo-comment-form textarea:focus{outline:none;border-color:var(--mo-accent)}
.mo .mo-row input{flex:1 1 200px}.mo .mo-row .mo-btn{flex:0 0 auto}
.mo .mo-tags h2,.mo .mo-comments h2{font-size:1.1rem;margin:6px 0 12px}
.mo .mo-commentlist{list-style:none;margin:0 0 14px;padding:0;display:grid;gap:14px}
.mo .mo-commentlist li{display:grid;grid-template-columns:auto 1fr auto;gap:10px;align-items:start}
.mo .mo-commentlist li.waiting{opacity:.65}
.mo .mo-commentlist p{margin:0;overflow-wrap:anywhere}.mo .mo-comment-head small{color:var(--mo-muted)}
.mo .mo-x{display:inline-grid;place-items:center;min-width:32px;min-height:32px;margin:-4px -6px 0 0;border:0;border-radius:50%;background:none;color:var(--mo-muted);cursor:pointer;font-size:17px;padding:0}
.mo .mo-comment-form{display:grid;gap:8px;justify-items:end}.mo .mo-comment-form textarea{width:100%;resize:vertical}
.mo .mo-photo-page .mo-alert.ok{position:fixed;left:50%;bottom:22px;transform:translateX(-50%);z-index:60;box-shadow:0 10px 30px rgba(0,0,0,.18);animation:mo-toast 3.4s forwards;pointer-events:none;white-space:nowrap}
@keyframes mo-toast{0%{opacity:0;transform:translate(-50%,10px)}8%{opacity:1;transform:translate(-50%,0)}80%{opacity:1}100%{opacity:0;visibility:hidden}}

/* upload */
.mo .mo-card{padding:22px;border-radius:18px;background:var(--mo-card);border:1px solid var(--mo-line)}
.mo .mo-upload form{display:grid;gap:14px}
.mo .mo-album-pick{display:grid;gap:6px;font-size:14.5px;font-weight:600;color:var(--mo-ink)}
.mo .mo-album-pick select{font:inherit;font-size:16px;letter-spacing:0;text-transform:none;font-weight:400;color:var(--mo-ink);padding:11px 14px;border-radius:12px;border:1.5px solid var(--mo-line);background:var(--mo-card)}
.mo .mo-drop{position:relative;display:grid;justify-items:center;gap:8px;padding:38px 16px;border:2px dashed color-mix(in srgb,var(--mo-accent) 45%,transparent);border-radius:18px;background:color-mix(in srgb,var(--mo-accent) 6%,var(--mo-card));cursor:pointer;text-align:center}
.mo .mo-drop:hover{background:color-mix(in srgb,var(--mo-accent) 11%,var(--mo-card))}
.mo .mo-drop input{position:absolute;inset:0;opacity:0;cursor:pointer;width:100%;height:100%}
.mo .mo-big{display:inline-flex;align-items:center;gap:10px;padding:15px 28px;border-radius:999px;background:var(--mo-accent);color:var(--mo-on-accent);font-weight:700;font-size:1.12rem}
.mo .mo-big .ti{font-size:26px}.mo .mo-drop small{color:var(--mo-muted)}
.mo .mo-up-tiles{display:grid;grid-template-columns:repeat(auto-fill,minmax(90px,1fr));gap:8px}.mo .mo-up-tiles:empty{display:none}
.mo .mo-up-tile{position:relative;aspect-ratio:1;border-radius:12px;overflow:hidden;background:var(--mo-soft)}
.mo .mo-up-tile img{width:100%;height:100%;object-fit:cover;opacity:.55;transition:opacity .3s}.mo .mo-up-tile.ok img{opacity:1}
.mo .mo-up-tile.ok::after{content:"✓";position:absolute;right:6px;top:6px;width:24px;height:24px;border-radius:50%;background:#1e8e3e;color:#fff;display:grid;place-items:center;font-weight:700;font-size:14px}
.mo .mo-up-tile.bad{outline:3px solid #c62828}
.mo .mo-up-bar{position:absolute;left:8px;right:8px;bottom:8px;height:6px;border-radius:9px;background:rgba(255,255,255,.8);overflow:hidden}
.mo .mo-up-bar b{display:block;height:100%;width:0;background:var(--mo-accent);transition:width .2s}.mo .mo-up-tile.ok .mo-up-bar{display:none}
.mo .mo-up-err{position:absolute;inset:auto 0 0 0;background:rgba(198,40,40,.92);color:#fff;font-size:11px;padding:4px 6px;line-height:1.2}
.mo .mo-up-status{margin:0;font-weight:600}.mo .mo-up-status:empty{display:none}
.mo .mo-up-errs{margin:0;padding:0 0 0 18px;color:#8c1d18;font-size:14px;overflow-wrap:anywhere}.mo .mo-up-errs:empty{display:none}
.mo .mo-up-done{margin:14px 0 0}

/* a block on an ordinary page (the guest area's entrance) */
.mo-block .mo-welcome{margin-bottom:18px}
.mo-block .mo-preview{display:grid;grid-template-columns:repeat(6,1fr);gap:6px}
.mo-block .mo-preview .mo-tile{border-radius:8px}

@media (max-width:760px){
  /* minmax(0,…): a plain 1fr column grows to its widest content (a field and a button side by side) and ran past a narrow phone */
  .mo .mo-detail{grid-template-columns:minmax(0,1fr);gap:10px}.mo .mo-detail > *{min-width:0}
  .mo .mo-welcome{flex-direction:column;align-items:stretch;padding:18px}
  .mo .mo-welcome-actions .mo-btn{flex:1}
  .mo-block .mo-preview{grid-template-columns:repeat(3,1fr)}
}
@media (max-width:440px){
  /* the three sort buttons fill a phone's width; the count would wrap into a line of its own */
  .mo .mo-count{display:none}
  /* a long label ("Fertig – meine Fotos ansehen" in a narrow column) wraps instead of running out of the page */
  .mo .mo-btn{white-space:normal;max-width:100%;text-align:center}
}
@media (max-width:600px){
  .section.mo{padding-top:22px;padding-bottom:36px;overflow-x:clip}
  .mo .mo-strip{grid-auto-columns:42vw;gap:8px}
  .mo .mo-albums{grid-template-columns:repeat(2,minmax(0,1fr));gap:10px}
  .mo .mo-album{border-radius:12px}.mo .mo-album-text{padding:9px 11px 11px}.mo .mo-album-text strong{font-size:.98rem}
  .mo .mo-chiprow{flex-wrap:nowrap;overflow-x:auto;margin:0 calc(-1 * var(--mo-gutter));padding:0 var(--mo-gutter) 4px;scrollbar-width:none}
  .mo .mo-head{align-items:center}
  .mo .mo-me{padding:3px}.mo .mo-me-name{display:none}
  .mo .mo-grid{grid-template-columns:repeat(3,1fr);gap:3px;margin:0 calc(-1 * var(--mo-gutter))}
  .mo .mo-grid .mo-tile{border-radius:2px}
  .mo .mo-hour{padding:0 var(--mo-gutter);font-size:.8rem}
  .mo .mo-tile-meta{font-size:11px;gap:6px;padding:14px 5px 4px}
  .mo .mo-filters{flex-wrap:nowrap;overflow-x:auto;margin:0 calc(-1 * var(--mo-gutter)) 16px;padding:0 var(--mo-gutter) 4px;scrollbar-width:none}
  .mo .mo-filters::-webkit-scrollbar{display:none}
  .mo .mo-bar{flex-wrap:nowrap}
  .mo .mo-seg{min-width:0}
  .mo .mo-seg a{padding:7px 11px;font-size:13px;white-space:nowrap}
  .mo .mo-count{white-space:nowrap;font-size:13px}
  .mo .mo-stage{margin:0 calc(-1 * var(--mo-gutter)) 16px;border-radius:0}
  .mo .mo-stage img{max-height:72vh}
  .mo .mo-nav{width:38px;height:38px;font-size:20px;background:rgba(255,255,255,.7)}
  .mo .mo-nav.prev{left:6px}.mo .mo-nav.next{right:6px}
  .mo .mo-login{padding:26px 18px;margin-top:8px}
  .mo .mo-card{padding:16px}
  /* the delete question opens under its button instead of floating over the photo's edge */
  .mo .mo-confirm[open] form{position:static;margin-top:8px;min-width:0}
  .mo .mo-row input{flex-basis:100%}.mo .mo-row .mo-btn{flex:1 0 100%}
  .mo .mo-photo-page .mo-alert.ok{white-space:normal;width:calc(100% - 32px);text-align:center}
}
@media (max-width:360px){
  /* 320 px: the three sort buttons share the line by their words' length, a little tighter */
  .mo .mo-seg{display:flex;flex:1 1 auto}
  .mo .mo-seg a{flex:1 1 auto;min-width:0;padding:7px 6px;font-size:12.5px;text-align:center;overflow:hidden;text-overflow:ellipsis}
}
""";

    /// <summary>
    /// The name falls back to the hosts for an admin without a guest, and its initials fill the
    /// avatar that links to /meine. Only whether crumb is null matters. Null shows the event name
    /// as the kicker, while any string (callers pass '') turns the kicker into a link back to the
    /// gallery's start.
    /// </summary>
    static string Head(IPluginContext ctx, Viewer v, string title, string? crumb = null)
    {
        var name = v.Guest?.Name ?? MomentsSettings.Hosts(ctx);
        var me = "<a class=\"mo-me\" href=\"" + Base + "/meine\" title=\"" + ctx.T("moments.myPhotos") + "\"><span class=\"mo-avatar\">" + M.H(M.Initials(name)) + "</span>"
            + "<span class=\"mo-me-name\">" + M.H(name) + "</span></a>";
        var kicker = crumb == null ? M.H(MomentsSettings.Event(ctx)) : "<a href=\"" + Base + "\">" + M.H(MomentsSettings.GalleryTitle(ctx)) + "</a>";
        return "<header class=\"mo-head\"><div><p class=\"mo-kicker\">" + kicker + "</p><h1>" + M.H(title) + "</h1></div>" + me + "</header>";
    }

    /// <summary>
    /// The sign-in card: the code form and/or the username-and-password form, as the gallery's login mode allows.
    /// `memberWithoutAccess` adds the notice that the signed-in account has no access to this gallery.
    /// </summary>
    public static string LoginCard(IPluginContext ctx, string? error, string back, string? heading = null, string? intro = null, bool memberWithoutAccess = false, string tag = "h1", bool passwordOpen = false, string login = "", string code = "")
    {
        // The mode decides which forms appear. Any mode but 'password' shows the code form with
        // the QR hint, and any mode but 'code' shows the password form. 'both' wraps the password
        // form in a details element that is open when passwordOpen is set. Callers can choose the
        // heading level with tag, and an empty heading or intro falls back to the gallery title or
        // the loginIntro setting.
        var mode = MomentsSettings.Mode(ctx);
        var card = new StringBuilder("<div class=\"mo-login\"><p class=\"mo-kicker\">").Append(M.H(MomentsSettings.Event(ctx))).Append("</p><")
            .Append(tag).Append(" class=\"mo-login-title\">").Append(M.H(heading is { Length: > 0 } h ? h : MomentsSettings.GalleryTitle(ctx))).Append("</").Append(tag).Append(">")
            // Free text: the host's own words.
            .Append("<p class=\"mo-login-intro\">").Append(M.Text(intro is { Length: > 0 } i ? i : ctx.Settings.Get("loginIntro"))).Append("</p>");
        if (error is { Length: > 0 })
            card.Append("<p class=\"mo-alert bad\" role=\"alert\">").Append(M.H(error)).Append("</p>");
        if (memberWithoutAccess)
            card.Append("<p class=\"mo-alert\">").Append(ctx.T("moments.login.noAccess")).Append("</p>");
        // The checked back target travels as a hidden zurueck field in both forms, so CodeAsync
        // gets it whichever form is sent. With no target the field is left out entirely.
        var hidden = back.Length > 0 ? "<input type=\"hidden\" name=\"zurueck\" value=\"" + M.H(back) + "\">" : "";

        if (mode != "password")
        {
            // The placeholder is built from as many 'X' characters as the first item of
            // MomentsSettings.CodeFormat, passed through Codes.Shown.
            var n = MomentsSettings.CodeFormat(ctx).Item1;
            card.Append("<form method=\"post\" action=\"").Append(Base).Append("/anmelden\" class=\"mo-code\">").Append(hidden)
                .Append("<label for=\"mo-code\">").Append(ctx.T("moments.login.codeLabel")).Append("</label>"
                + "<input id=\"mo-code\" name=\"code\" required maxlength=\"40\" autocomplete=\"one-time-code\" autocapitalize=\"characters\" "
                + "autocorrect=\"off\" spellcheck=\"false\" placeholder=\"" + Codes.Shown(new string('X', n)) + "\""
                + " value=\"" + M.H(code) + "\" class=\"mo-code-input\">"
                + "<button class=\"mo-btn\" type=\"submit\"><i class=\"ti ti-door-enter\" aria-hidden=\"true\"></i> " + ctx.T("moments.login.submit") + "</button></form>")
                .Append("<p class=\"mo-qr-hint\"><i class=\"ti ti-qrcode\" aria-hidden=\"true\"></i><span><strong>").Append(ctx.T("moments.login.qrTitle")).Append("</strong> ").Append(ctx.T("moments.login.qrHint")).Append("</span></p>");
        }
        if (mode == "both")
            card.Append("<details class=\"mo-alt\"").Append(passwordOpen ? " open" : "").Append("><summary>").Append(ctx.T("moments.login.withPassword")).Append("</summary>");
        if (mode != "code")
            card.Append("<form method=\"post\" action=\"").Append(Base).Append("/anmelden\" class=\"mo-code mo-pass\">").Append(hidden)
                .Append("<label for=\"mo-user\">").Append(ctx.T("moments.login.user")).Append("</label>"
                + "<input id=\"mo-user\" name=\"benutzer\" required maxlength=\"40\" autocomplete=\"username\" autocapitalize=\"none\" autocorrect=\"off\" spellcheck=\"false\" class=\"mo-text-input\" value=\"" + M.H(login) + "\">"
                + "<label for=\"mo-pass\">").Append(ctx.T("moments.login.password")).Append("</label>"
                + "<input id=\"mo-pass\" name=\"passwort\" type=\"password\" required maxlength=\"128\" autocomplete=\"current-password\" class=\"mo-text-input\">"
                + "<button class=\"mo-btn\" type=\"submit\"><i class=\"ti ti-door-enter\" aria-hidden=\"true\"></i> " + ctx.T("moments.login.submit") + "</button></form>");
        if (mode == "both")
            card.Append("</details>");
        return card.Append("</div>").ToString();
    }

    /// <summary>
    /// Every sign-in error page goes through here, so the card always uses h1 and the default
    /// heading and intro. Only the error, the no-access notice, the open password section and the
    /// refill values vary.
    /// </summary>
    static PluginResult LoginPage(IPluginContext ctx, string? error, string back, bool memberWithoutAccess = false, bool passwordOpen = false, string login = "", string code = "")
        => Frame(ctx, LoginCard(ctx, error, back, memberWithoutAccess: memberWithoutAccess, passwordOpen: passwordOpen, login: login, code: code), MomentsSettings.GalleryTitle(ctx));

    /// <summary>
    /// Removes the second factor of a member account; false when the host refuses or does not offer it.
    /// </summary>
    static async Task<bool> ResetTwoFactorAsync(IPluginContext ctx, long id, CancellationToken ct)
    {
        // Only MissingMethodException is caught. Any other failure of the reset propagates out of
        // SignInAsync's catch block to its caller.
        try { return await ResetTwoFactorCoreAsync(ctx, id, ct); }
        catch (MissingMethodException) { return false; }
    }

    // Kept out of line so that a host without the method fails here, where the caller catches the MissingMethodException.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static Task<bool> ResetTwoFactorCoreAsync(IPluginContext ctx, long id, CancellationToken ct)
        => ctx.Members.ResetTwoFactorAsync(id, ct);

    /// <summary>
    /// The target is rebuilt from the current path and every query pair, each passed through M.U,
    /// and then checked by SafeBack, so a guest asking for a filtered photo page comes back to it
    /// after signing in. A bare start-page request, or anything SafeBack refuses, redirects to Base
    /// without zurueck.
    /// </summary>
    static PluginResult ToLogin(IPluginContext ctx)
    {
        // After signing in, the guest comes back to the page that was asked for.
        var back = SafeBack(ctx.Request.Path + (ctx.Request.Query.Count > 0 ? "?" + string.Join("&", ctx.Request.Query.Select(kv => M.U(kv.Key) + "=" + M.U(kv.Value))) : ""));
        return PluginResult.Redirect(Base + (back.Length > 0 && back != Base ? "?zurueck=" + M.U(back) : ""));
    }

    /// <summary>
    /// What the overview is narrowed down to, out of the query string.
    /// </summary>
    public sealed record Filter(long Tag, string From, string Sort, bool Hearts, int Page, long Album = 0, bool All = false)
    {
        /// <summary>Whether the photos are narrowed by tag, uploader, hearts or album.</summary>
        public bool Narrowed => Tag > 0 || From.Length > 0 || Hearts || Album > 0;
        /// <summary>The start page: nothing narrowed, not the list of all photos, and the first page.</summary>
        public bool Start => !Narrowed && !All && Page == 1;

        public static Filter Of(RequestData r)
        {
            // NumberStyles.None accepts digits only, so a sign, a space or a separator makes a
            // value count as missing: tag=-3 and tag=' 3' both give 0. von is kept only as
            // 'gastgeber' or a run of digits, and sort only as neu or beliebt (otherwise zeit).
            // seite below 2 or unreadable gives 1, and larger values are capped at 10000.
            var tag = long.TryParse(r.Q("tag"), NumberStyles.None, CultureInfo.InvariantCulture, out var t) ? t : 0;
            var from = r.Q("von");
            var from2 = from == "gastgeber" || long.TryParse(from, NumberStyles.None, CultureInfo.InvariantCulture, out _) ? from : "";
            var sort = r.Q("sort");
            return new Filter(tag, from2, sort is "neu" or "beliebt" ? sort : "zeit", r.Q("herzen") == "1", int.TryParse(r.Q("seite"), NumberStyles.None, CultureInfo.InvariantCulture, out var p) && p > 1 ? Math.Min(p, 10000) : 1,
                long.TryParse(r.Q("album"), NumberStyles.None, CultureInfo.InvariantCulture, out var alb) ? alb : 0, r.Q("alle") == "1");
        }

        /// <summary>
        /// Builds the query string for a link from this filter, where any argument given overrides
        /// the matching field. Passing '' for from or 0 for tag drops that part, which is how the
        /// active chips take one narrowing off. The page is 1, and so left out, unless withPage is
        /// set or a page is given. For example, sort beliebt with hearts on and page 4 gives
        /// '?sort=beliebt&amp;herzen=1' from Query() and '?sort=beliebt&amp;herzen=1&amp;seite=4'
        /// from Query(withPage: true).
        /// </summary>
        public string Query(bool withPage = false, long? tag = null, string? from = null, string? sort = null, bool? hearts = null, int? page = null, long? album = null, bool? all = null)
        {
            var q = new List<string>();
            var t = tag ?? Tag;
            var f = from ?? From;
            var s = sort ?? Sort;
            var h = hearts ?? Hearts;
            var p = page ?? (withPage ? Page : 1);
            var album_ = album ?? Album;
            var all_ = all ?? All;
            // album and alle never appear together: an album id wins, so opening an album from the
            // all-photos list drops alle=1.
            if (album_ > 0) q.Add("album=" + M.N(album_));
            else if (all_) q.Add("alle=1");
            if (t > 0) q.Add("tag=" + M.N(t));
            if (f.Length > 0) q.Add("von=" + M.U(f));
            if (s != "zeit") q.Add("sort=" + s);
            if (h) q.Add("herzen=1");
            // The page number is written with the invariant culture so its digits never depend on
            // the server's culture.
            if (p > 1) q.Add("seite=" + p.ToString(CultureInfo.InvariantCulture));
            return q.Count > 0 ? "?" + string.Join("&", q) : "";
        }
    }

    /// <summary>
    /// Everything the gallery needs that is not per-photo markup: which photos, in which order, who commented, who hearted.
    /// <para>
    /// <b>Total</b> is the count of all approved photos. <b>Scope</b> is the photos before the tag filter, which the chips count tags in.
    /// </para>
    /// </summary>
    internal sealed record Listing(List<Photo> Photos, IReadOnlyList<Tag> Tags, ILookup<long, PhotoTag> MarksByPhoto, Dictionary<long, List<long>> Hearts, Dictionary<long, int> Comments, Dictionary<long, Guest> Guests, int Total = 0, List<Photo>? Scope = null);

    /// <summary>Photos, tags, marks, hearts and guest names of ONE gallery, filtered and sorted as the filter asks.</summary>
    internal static async Task<Listing> ListingAsync(IPluginContext ctx, MomentsStore store, Viewer v, Filter f, CancellationToken ct)
    {
        // Narrows the shared snapshot in a fixed order (album, uploader, the viewer's hearts) and
        // keeps the result as scope before the tag filter, so the chips can count tags across what
        // the tag filter would hide. von=gastgeber means photos with GuestId 0. Marks is a lookup,
        // so a photo without marks yields an empty sequence and simply drops out of a tag filter.
        var all = await SnapshotAsync(store, ct);
        var photos = all.Approved;
        if (f.Album > 0)
            photos = photos.Where(p => p.AlbumId == f.Album).ToList();
        if (f.From == "gastgeber")
            photos = photos.Where(p => p.GuestId == 0).ToList();
        else if (long.TryParse(f.From, out var gid))
            photos = photos.Where(p => p.GuestId == gid).ToList();
        if (f.Hearts)
            photos = photos.Where(p => all.Hearts.TryGetValue(p.Id, out var hs) && hs.Contains(v.Id)).ToList();
        var scoped = photos;
        if (f.Tag > 0)
            photos = photos.Where(p => all.Marks[p.Id].Any(m => m.TagId == f.Tag)).ToList();
        // neu orders by approval time, or creation time where none is stored, newest first.
        // beliebt orders by heart count, with ties broken by Taken compared ordinally and then by
        // id. Any other sort, in practice zeit, orders by Taken ordinally and then by id. The id
        // tie-breaks give the same order on every request, and Stream's slices and the photo
        // page's prev/next both index into that order.
        photos = f.Sort switch
        {
            "neu" => photos.OrderByDescending(p => p.ApprovedAt ?? p.Created).ThenByDescending(p => p.Id).ToList(),
            "beliebt" => photos.OrderByDescending(p => all.Hearts.TryGetValue(p.Id, out var hs) ? hs.Count : 0).ThenBy(p => p.Taken, StringComparer.Ordinal).ThenBy(p => p.Id).ToList(),
            _ => photos.OrderBy(p => p.Taken, StringComparer.Ordinal).ThenBy(p => p.Id).ToList(),
        };
        // Total counts every approved photo, not the filtered list, so callers can tell an empty
        // gallery from an empty filter.
        return new Listing(photos.ToList(), all.Tags, all.Marks, all.Hearts, all.Comments, all.Guests, all.Approved.Count, scoped);
    }

    /// <summary>
    /// What the listings are computed from: the approved photos, tags, marks, hearts, visible comment counts and guests,
    /// stamped with the store's version, its counts and the time it was built.
    /// </summary>
    internal sealed record Snapshot(long Version, string Counts, DateTime At, List<Photo> Approved, IReadOnlyList<Tag> Tags, ILookup<long, PhotoTag> Marks, Dictionary<long, List<long>> Hearts, Dictionary<long, int> Comments, Dictionary<long, Guest> Guests);

    /// <summary>
    /// The cached snapshot -- rebuilt when the store's version or counts changed, or when it is older than SnapshotAge.
    /// </summary>
    internal static async Task<Snapshot> SnapshotAsync(MomentsStore store, CancellationToken ct)
    {
        // CountsAsync runs on every call, so even a cache hit costs one store query. The snapshot
        // is reused only while MomentsStore.Version and that counts string are unchanged and it is
        // under sixty seconds old. Any change that moves neither of them shows up in listings once
        // the age runs out.
        var version = MomentsStore.Version;
        var counts = await store.CountsAsync(ct);
        if (_snapshot is { } last && last.Version == version && last.Counts == counts && DateTime.UtcNow - last.At < SnapshotAge)
            return last;
        // Only approved photos are loaded, and marks and hearts are kept only for those ids.
        // Pending or hidden photos therefore never reach a listing through the snapshot, and
        // PhotoPageAsync reads their marks from the store instead.
        var photos = (await store.PhotosAsync("approved", ct)).ToList();
        var released = photos.Select(p => p.Id).ToHashSet();
        var marks = (await store.PhotoTagsAsync(ct)).Where(m => released.Contains(m.PhotoId)).ToLookup(m => m.PhotoId);
        var hearts = (await store.HeartsAsync(ct)).Where(kv => released.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        // The number of visible comments per photo.
        var comments = (await store.Comments.QueryAsync(DataQuery.Everything.Eq("status", "visible"), ct)).GroupBy(r => r.Int("photo_id")).ToDictionary(g => g.Key, g => g.Count());
        // Comment counts cover every visible comment, grouped by photo id. The guests dictionary
        // is keyed by id for AuthorName and the chip labels. The new record is stored in the
        // shared field and returned in the same expression.
        return _snapshot = new Snapshot(version, counts, DateTime.UtcNow, photos, await store.TagsAsync(ct), marks, hearts, comments, (await store.GuestsAsync(ct)).ToDictionary(g => g.Id));
    }

    /// <summary>The name shown for an author: the hosts, the guest, or a generic guest when the guest is unknown.</summary>
    internal static string AuthorName(IPluginContext ctx, long guestId, IReadOnlyDictionary<long, Guest> guests)
        => guestId == 0 ? MomentsSettings.Hosts(ctx) : guests.TryGetValue(guestId, out var g) ? g.Name : ctx.T("moments.aGuest");

    /// <summary>One photo's tile in a grid, with its heart and comment counts from the listing.</summary>
    internal static string Tile(IPluginContext ctx, Photo p, string query, Listing? listing, string? badge = null, bool large = false)
    {
        // With no listing, both counts are zero and the meta bar is left out. The query is
        // appended to the photo link so the photo page opens inside the same filtered list. The
        // image always asks for size t, which ImageAsync maps to the thumbnail or the best
        // fallback.
        var hearts = listing != null && listing.Hearts.TryGetValue(p.Id, out var hs) ? hs.Count : 0;
        var comments = listing != null && listing.Comments.TryGetValue(p.Id, out var cs) ? cs : 0;
        var alt = p.Caption.Length > 0 ? p.Caption : ctx.T(p.IsVideo ? "moments.video" : "moments.photo");
        var s = new StringBuilder("<a class=\"mo-tile").Append(large ? " large" : "").Append("\" href=\"").Append(Base).Append("/foto/").Append(p.Id).Append(M.H(query)).Append("\">")
            .Append("<img src=\"").Append(Base).Append("/bild/").Append(p.Id).Append("/t\" alt=\"").Append(M.H(alt)).Append("\" loading=\"lazy\" decoding=\"async\">");
        // Videos get a play badge with the length from MomentsVideo.Duration in one corner. A
        // caller's badge, such as MineAsync's waiting or hidden, sits in the opposite corner.
        if (p.IsVideo)
            s.Append("<span class=\"mo-tile-play\"><i class=\"ti ti-player-play-filled\" aria-hidden=\"true\"></i> ").Append(MomentsVideo.Duration(p.Duration)).Append("</span>");
        if (badge != null)
            s.Append("<span class=\"mo-tile-badge\">").Append(M.H(badge)).Append("</span>");
        // The bar appears only when there are hearts or comments, and each count only when it is
        // above zero: three hearts and no comments show just the heart.
        if (hearts + comments > 0)
        {
            s.Append("<span class=\"mo-tile-meta\">");
            if (hearts > 0)
                s.Append("<span><i class=\"ti ti-heart-filled\" aria-hidden=\"true\"></i> ").Append(hearts).Append("</span>");
            if (comments > 0)
                s.Append("<span><i class=\"ti ti-message-circle\" aria-hidden=\"true\"></i> ").Append(comments).Append("</span>");
            s.Append("</span>");
        }
        return s.Append("</a>").ToString();
    }

    static async Task<PluginResult> GalleryAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        var v = await ViewerAsync(ctx, store, ct);
        // teil=1 marks a request from the page's own loader, which expects JSON with html and
        // next. It is read before the viewer check so that a lapsed session can still answer in
        // that shape.
        var part = ctx.Request.Q("teil") == "1";
        // A member who is signed in but has no active guest gets the sign-in card with the
        // noAccess notice, because ctx.Member != null is passed as memberWithoutAccess.
        if (v == null)
            // A part requested after the session ended gets an EMPTY part rather than a full login page the script would paste into the grid.
            return part ? PluginResult.Json(new JsonObject { ["html"] = "", ["next"] = "" }, 403) : LoginPage(ctx, null, SafeBack(ctx.Request.Q("zurueck")), ctx.Member != null);
        var f = Filter.Of(ctx.Request);
        // The listing is computed before the part check because the JSON part and the full page
        // both slice the same filtered, sorted list.
        var listing = await ListingAsync(ctx, store, v, f, ct);
        // Only the next part of the grid, for the page's own loader.
        if (part)
        {
            // continued is true here, so a part's first hour heading is left out when the previous
            // part ended in the same hour.
            var (html, next) = Stream(ctx, f, listing, true);
            return PluginResult.Json(new JsonObject { ["html"] = html, ["next"] = next });
        }

        // An album id that matches no album sends the visitor to the start page instead of showing
        // an empty album.
        var albums = await store.AlbumsAsync(ct);
        var album = f.Album > 0 ? albums.FirstOrDefault(a => a.Id == f.Album) : null;
        if (f.Album > 0 && album == null)
            return PluginResult.Redirect(Base);

        var title = MomentsSettings.GalleryTitle(ctx);
        var heading = album?.Name ?? (f.All ? ctx.T("moments.allPhotos") : title);
        // Inside an album or the all-photos list, the header's kicker links back to the start. On
        // the start page it shows the event name.
        var sb = new StringBuilder(Head(ctx, v, heading, album != null || f.All ? "" : null)).Append(Notice(ctx));
        // Upload buttons show for admins always and for guests only while guestUpload is set.
        // UploadAsync checks the same flag again on every post.
        var uploads = v.Admin || ctx.Settings.GetBool("guestUpload");

        // The start page is the first page with nothing narrowed and without alle=1. It gets the
        // welcome box, the pending reminders and the highlight strip before either the album
        // overview or the plain grid.
        if (f.Start)
        {
            var who = v.Guest?.Name ?? MomentsSettings.Hosts(ctx);
            sb.Append("<section class=\"mo-welcome\"><div><h2>").Append(ctx.T(ctx.Request.Q("willkommen") == "1" ? "moments.welcomeName" : "moments.hello", M.H(who))).Append("</h2><p>").Append(M.Text(ctx.Settings.Get("welcome"))).Append("</p>");
            if (v.Guest is { Table.Length: > 0 } g && ctx.Settings.GetBool("showTable"))
                sb.Append("<p class=\"mo-table\"><i class=\"ti ti-armchair\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.yourTable")).Append(" <strong>").Append(M.H(g.Table)).Append("</strong></p>");
            sb.Append("</div><div class=\"mo-welcome-actions\">");
            if (uploads)
                sb.Append("<a class=\"mo-btn\" href=\"").Append(Base).Append("/hochladen\"><i class=\"ti ti-camera-plus\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.uploadPhotos")).Append("</a>");
            sb.Append("<a class=\"mo-btn ghost\" href=\"").Append(Base).Append("/meine\"><i class=\"ti ti-user-heart\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.myPhotos")).Append("</a></div></section>");
            // The guest's own pending count is read from the store, since the snapshot holds
            // approved photos only. The 'is > 0 and { } mine' pattern both tests the count and
            // names it.
            if (v.Guest != null && await store.Photos.CountAsync(DataQuery.Everything.Eq("guest_id", v.Guest.Id).Eq("status", "pending"), ct) is > 0 and { } mine)
                sb.Append("<p class=\"mo-alert\"><i class=\"ti ti-hourglass\" aria-hidden=\"true\"></i> <a href=\"").Append(Base).Append("/meine\">").Append(M.Count(ctx, mine, "moments.gallery.minePending.")).Append("</a></p>");
            // Admins see the gallery's total pending count with a link to the review page in the
            // admin area.
            if (v.Admin && await store.PendingCountAsync(ct) is > 0 and var pending)
                sb.Append("<p class=\"mo-alert\"><i class=\"ti ti-hourglass\" aria-hidden=\"true\"></i> ").Append(ctx.T(pending == 1 ? "moments.gallery.pending1" : "moments.gallery.pendingN", M.N(pending))).Append(" <a href=\"/admin/p/moments/review\">").Append(ctx.T("moments.gallery.reviewNow")).Append("</a></p>");

            // Highlights are the featured photos of the unfiltered list in zeit order, at most
            // twelve, drawn as large tiles with an empty query so their photo pages browse the
            // whole gallery.
            var highlights = listing.Photos.Where(p => p.Featured).ToList();
            if (highlights.Count > 0)
                sb.Append("<section class=\"mo-highlights\"><h2><i class=\"ti ti-sparkles\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.highlights")).Append("</h2><div class=\"mo-strip\">").Append(string.Concat(highlights.Take(12).Select(p => Tile(ctx, p, "", listing, large: true)))).Append("</div></section>");

            // When albums exist, the start page becomes the album overview and returns here. A
            // guest in a gallery with albums but no approved photos falls through to the plain
            // grid and its empty box, while an admin still gets the overview.
            if ((albums.Count > 0 && listing.Total > 0) || (albums.Count > 0 && v.Admin))
                return Frame(ctx, sb.Append(Overview(ctx, v, listing, albums, uploads)).ToString(), title);
        }

        // The sort control and the chips, then a page of photos; the rest loads itself as the reader scrolls to it.
        if (listing.Total > 0)
        {
            // The sort links keep every narrowing but reset the page, since Query without withPage
            // drops seite; the active sort is marked with aria-current. The count shows the
            // filtered number, not Total.
            sb.Append("<nav class=\"mo-bar\" aria-label=\"").Append(ctx.T("moments.sort.label")).Append("\"><div class=\"mo-seg\">");
            foreach (var (key, label) in new[] { ("zeit", ctx.T("moments.sort.time")), ("neu", ctx.T("moments.sort.new")), ("beliebt", ctx.T("moments.sort.popular")) })
                sb.Append("<a href=\"").Append(Base).Append(M.H(f.Query(sort: key))).Append("\"").Append(f.Sort == key ? " class=\"on\" aria-current=\"true\"" : "").Append(">").Append(label).Append("</a>");
            sb.Append("</div><span class=\"mo-count\">").Append(M.Count(ctx, listing.Photos.Count, "moments.count.photo.")).Append("</span></nav>");

            // The chips only appear when the gallery has at least one approved photo, the same
            // condition as the sort bar.
            sb.Append(Chips(ctx, f, listing, v));
        }

        // An empty list gets a box whose message tells an empty album, a filter that matches
        // nothing and an empty gallery apart.
        if (listing.Photos.Count == 0)
        {
            sb.Append("<div class=\"mo-empty\"><i class=\"ti ti-photo\" aria-hidden=\"true\"></i><p>").Append(ctx.T(album != null ? "moments.empty.album" : f.Narrowed ? "moments.empty.filter" : "moments.empty.none"))
                .Append("</p>");
            // An upload button is offered on the unfiltered gallery, or in an album that has
            // Guests set or is viewed by an admin. Only admins get the album preselected through
            // ?album=.
            if (uploads && (album == null && !f.Narrowed || album != null && (v.Admin || album.Guests)))
                sb.Append("<a class=\"mo-btn\" href=\"").Append(Base).Append("/hochladen").Append(album != null && v.Admin ? "?album=" + M.N(album.Id) : "").Append("\"><i class=\"ti ti-camera-plus\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.empty.uploadFirst")).Append("</a>");
            if (f.Narrowed || f.All)
                sb.Append("<a class=\"mo-btn ghost\" href=\"").Append(Base).Append("\"><i class=\"ti ti-photo\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.toOverview")).Append("</a>");
            return Frame(ctx, sb.Append("</div>").ToString(), heading);
        }
        // The first slice is rendered into the page itself. more holds the URL of the next part
        // and is empty on the last page.
        var (page, more) = Stream(ctx, f, listing, false);
        sb.Append("<div class=\"mo-grid\" data-mo-grid>").Append(page).Append("</div>");
        // The page count rounds up: 100 photos give (100 + 47) / 48 = 3 pages. A seite beyond that
        // is shown as page 3 by the clamp, which matches the slice Stream chose.
        var pages = (listing.Photos.Count + PageSize - 1) / PageSize;
        var current = Math.Clamp(f.Page, 1, Math.Max(1, pages));
        // The script at the end watches this marker with an IntersectionObserver 900px ahead of
        // the viewport. It fetches the next part as JSON, appends its html to the grid and moves
        // the marker's URL to next. It chains another load while the marker is still near, removes
        // the marker after the last part, and on failure swaps in a button that retries.
        if (more.Length > 0)
            sb.Append("<div class=\"mo-more\" data-mo-more=\"").Append(M.H(more)).Append("\" data-mo-error=\"").Append(M.H(ctx.T("moments.more.error"))).Append("\" aria-live=\"polite\"><span class=\"mo-spin\" aria-hidden=\"true\"></span> ").Append(ctx.T("moments.more.loading")).Append("</div>");
        // The pager is always rendered when there is more than one page. The script hides it when
        // it can load parts itself, so the pager serves browsers without fetch or
        // IntersectionObserver.
        if (pages > 1)
        {
            sb.Append("<nav class=\"mo-pager\" aria-label=\"").Append(ctx.T("moments.pager.label")).Append("\">");
            if (current > 1)
                sb.Append("<a class=\"mo-btn ghost\" href=\"").Append(Base).Append(M.H(f.Query(page: current - 1))).Append("\"><i class=\"ti ti-chevron-left\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.back")).Append("</a>");
            sb.Append("<span>").Append(ctx.T("moments.pager.page", M.N(current), M.N(pages))).Append("</span>");
            if (current < pages)
                sb.Append("<a class=\"mo-btn ghost\" href=\"").Append(Base).Append(M.H(f.Query(page: current + 1))).Append("\">").Append(ctx.T("moments.pager.next")).Append(" <i class=\"ti ti-chevron-right\" aria-hidden=\"true\"></i></a>");
            sb.Append("</nav>");
        }
        // Without fetch or IntersectionObserver the stream stays hidden and the pager does the work.
        return Frame(ctx, sb.Append("<script>(function(){var more=document.querySelector('[data-mo-more]'),grid=document.querySelector('[data-mo-grid]');\n"
            + "if(!more||!grid||!window.fetch||!('IntersectionObserver' in window)){if(more)more.hidden=true;return;}\n"
            + "var pager=document.querySelector('.mo-pager');if(pager)pager.hidden=true;var busy=false,loading=more.innerHTML;\n"
            + "function near(){var b=more.getBoundingClientRect();return b.top<window.innerHeight+900;}\n"
            + "// a failed part leaves a button that asks again (the spinner and its words come back while it does)\n"
            + "function failed(){busy=false;more.classList.add('mo-more-error');more.textContent='';var b=document.createElement('button');b.type='button';b.className='mo-more-retry';\n"
            + " b.textContent=more.getAttribute('data-mo-error')||'';b.addEventListener('click',load);more.appendChild(b);}\n"
            + "function load(){var url=more.getAttribute('data-mo-more');if(busy||!url)return;busy=true;if(more.classList.contains('mo-more-error')){more.classList.remove('mo-more-error');more.innerHTML=loading;}\n"
            + " fetch(url,{credentials:'same-origin',headers:{'Accept':'application/json'}}).then(function(r){if(!r.ok)throw new Error(r.status);return r.json();}).then(function(j){\n"
            + "  var t=document.createElement('template');t.innerHTML=j.html||'';grid.appendChild(t.content);busy=false;\n"
            + "  if(j.next){more.setAttribute('data-mo-more',j.next);if(near())requestAnimationFrame(load);}else{io.disconnect();more.remove();}\n"
            + " }).catch(failed);}\n"
            + "var io=new IntersectionObserver(function(es){for(var i=0;i<es.length;i++)if(es[i].isIntersecting){load();break;}},{rootMargin:'900px 0px'});io.observe(more);\n"
            + "})();</script>").ToString(), heading);
    }

    /// <summary>
    /// The slice of a filtered, sorted listing ONE part of the grid holds, and the URL of the part after it.
    /// </summary>
    static (string html, string next) Stream(IPluginContext ctx, Filter f, Listing listing, bool continued)
    {
        // Slices one page of the listing: 100 photos with seite=3 give a skip of 96 and four
        // tiles. spans counts the distinct first-ten-character prefixes of Taken across the whole
        // list, and M.Hour is told whether there is more than one.
        var pages = (listing.Photos.Count + PageSize - 1) / PageSize;
        if (pages == 0)
            return ("", "");
        // Clamping means a seite past the end gives the last page rather than an empty part.
        var current = Math.Clamp(f.Page, 1, pages);
        var skip = (current - 1) * PageSize;
        var query = f.Query();
        var spans = listing.Photos.Select(p => p.Taken.Length >= 10 ? p.Taken[..10] : "").Distinct().Count();
        // A continued part carries on from the hour of the part before it, so that hour's heading is not repeated.
        var last = continued && skip > 0 && f.Sort == "zeit" && M.TryTaken(listing.Photos[skip - 1].Taken, out var before) ? before.ToString("yyyy-MM-ddTHH", CultureInfo.InvariantCulture) : "";
        var page = new StringBuilder();
        foreach (var p in listing.Photos.Skip(skip).Take(PageSize))
        {
            // Hour headings appear only in the zeit sort and only for photos whose Taken
            // M.TryTaken can read, so a photo without one joins the heading before it. The key is
            // the hour formatted as yyyy-MM-ddTHH, so photos at 14:05 and 14:50 on the same day
            // share one heading.
            if (f.Sort == "zeit" && M.TryTaken(p.Taken, out var when))
            {
                var hour = when.ToString("yyyy-MM-ddTHH", CultureInfo.InvariantCulture);
                if (hour != last)
                {
                    page.Append("<h3 class=\"mo-hour\">").Append(M.H(M.Hour(ctx, when, spans > 1))).Append("</h3>");
                    last = hour;
                }
            }
            page.Append(Tile(ctx, p, query, listing));
        }
        var html = page.ToString();
        // The next URL is the same filter one page on, with &teil=1 appended. Since page + 1 is at
        // least 2, Query always writes seite and so always starts with '?', which makes the bare
        // '&' correct. On the last page next is empty, which ends the loader.
        return (html, current >= pages ? "" : Base + f.Query(page: current + 1) + "&teil=1");
    }

    /// <summary>
    /// The start page with albums: one card per album and one for all photos, then the people and keyword chips.
    /// </summary>
    static string Overview(IPluginContext ctx, Viewer v, Listing listing, IReadOnlyList<Album> albums, bool uploads)
    {
        // Each album becomes a card linked by ?album=, with its count and cover taken from
        // listing.Photos, which on the start page is every approved photo in zeit order. A final
        // card covers all photos with Total.
        var sb = new StringBuilder("<section class=\"mo-section\"><h2>").Append(ctx.T("moments.albums")).Append("</h2><div class=\"mo-albums\">");

        void Album(string href, string name, int count, Photo? cover, string? note = null)
        {
            sb.Append("<a class=\"mo-album\" href=\"").Append(M.H(href)).Append("\"><span class=\"mo-album-cover\">");
            if (cover != null)
                sb.Append("<img src=\"").Append(Base).Append("/bild/").Append(cover.Id).Append("/t\" alt=\"\" loading=\"lazy\" decoding=\"async\">");
            else
                sb.Append("<i class=\"ti ti-photo\" aria-hidden=\"true\"></i>");
            sb.Append("</span><span class=\"mo-album-text\"><strong>").Append(M.H(name)).Append("</strong><small>").Append(M.Count(ctx, count, "moments.count.photo.")).Append(note == null ? "" : " · " + M.H(note)).Append("</small></span></a>");
        }

        // The cover of an album (or of all of it): a highlight first, then the most hearted, then the earliest taken.
        Photo? Cover(IEnumerable<Photo> photos)
            => photos.OrderByDescending(p => p.Featured).ThenByDescending(p => listing.Hearts.TryGetValue(p.Id, out var hs) ? hs.Count : 0).ThenBy(p => p.Taken, StringComparer.Ordinal).FirstOrDefault();

        foreach (var a in albums)
        {
            var photos = listing.Photos.Where(p => p.AlbumId == a.Id).ToList();
            // Guests see only the albums that hold photos. Admins see every album, and those with
            // Guests set carry the guestsLand note.
            if (photos.Count > 0 || v.Admin) // A guest only sees the albums that have photos in them.
                Album(Base + "?album=" + M.N(a.Id), a.Name, photos.Count, Cover(photos), v.Admin && a.Guests ? ctx.T("moments.album.guestsLand") : null);
        }
        // The all-photos card appears only when there is at least one approved photo.
        if (listing.Total > 0)
            Album(Base + "?alle=1", ctx.T("moments.allPhotos"), listing.Total, Cover(listing.Photos));
        sb.Append("</div></section>");

        // Tags counted over the photos of this listing.
        var visible = listing.Photos.Select(p => p.Id).ToHashSet();
        // Tags are counted as marks per tag over this listing's photos, so a tag marked on two
        // photos shows 2. Tags with no marks here are left out, and the rest are ordered by count,
        // then by name ignoring case.
        var counts = listing.MarksByPhoto.Where(g => visible.Contains(g.Key)).SelectMany(g => g).GroupBy(m => m.TagId).ToDictionary(g => g.Key, g => g.Count());
        var tags = listing.Tags.Where(t => counts.ContainsKey(t.Id)).OrderByDescending(t => counts[t.Id]).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // People first, then keywords; at most 60 chips each.
        void Section(string heading, string icon, string cls, IEnumerable<Tag> tags)
        {
            // An empty group writes nothing, not even its heading.
            var list = tags.ToList();
            if (list.Count == 0) return;
            sb.Append("<section class=\"mo-section\"><h2>").Append(heading).Append("</h2><div class=\"mo-chiprow\">");
            // Chip links go to the all-photos list with the tag, written with &amp; because the
            // link goes straight into the HTML. Only the first 60 chips of each kind are shown.
            foreach (var t in list.Take(60))
                sb.Append("<a class=\"mo-chip").Append(cls).Append("\" href=\"").Append(Base).Append("?alle=1&amp;tag=").Append(t.Id).Append("\"><i class=\"ti ti-").Append(icon).Append("\" aria-hidden=\"true\"></i> ").Append(M.H(t.Name)).Append(" <small>").Append(counts[t.Id]).Append("</small></a>");
            sb.Append("</div></section>");
        }
        Section(ctx.T("moments.whoIsOn"), "user", " person", tags.Where(t => t.Kind == "person"));
        Section(ctx.T("moments.keywords"), "tag", "", tags.Where(t => t.Kind != "person"));
        // The hearts chip appears only when the viewer has hearted at least one approved photo.
        if (listing.Hearts.Values.Any(h => h.Contains(v.Id)))
            sb.Append("<p class=\"mo-chiprow\"><a class=\"mo-chip\" href=\"").Append(Base).Append("?alle=1&amp;herzen=1\"><i class=\"ti ti-heart\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.myHearts")).Append("</a></p>");

        // This box is reached only by an admin in a gallery with albums and no approved photos,
        // since a guest in that case never gets the overview.
        if (listing.Total == 0)
            sb.Append("<div class=\"mo-empty\"><i class=\"ti ti-photo\" aria-hidden=\"true\"></i><p>").Append(ctx.T("moments.empty.none")).Append("</p>")
                .Append(uploads ? "<a class=\"mo-btn\" href=\"/moments/hochladen\"><i class=\"ti ti-camera-plus\" aria-hidden=\"true\"></i> " + ctx.T("moments.empty.uploadFirst") + "</a>" : "").Append("</div>");
        return sb.ToString();
    }

    /// <summary>The narrowings in effect with a way to take each one off, and the chips to narrow further.</summary>
    static string Chips(IPluginContext ctx, Filter f, Listing listing, Viewer v)
    {
        // Counts use Scope, the list before the tag filter, so choosing a tag doesn't change the
        // numbers on the other chips. For example, in an album of 40 photos with two marked X, the
        // X chip reads 2 whichever tag is active.
        var sb = new StringBuilder();
        // Tags are counted over the photos before the tag filter.
        var counts = (listing.Scope ?? listing.Photos).SelectMany(p => listing.MarksByPhoto[p.Id]).GroupBy(m => m.TagId).ToDictionary(g => g.Key, g => g.Count());

        // Each active narrowing becomes a chip whose link is this filter with that one narrowing
        // removed. A tag that no longer exists gets no chip, and an uploader with no guest row is
        // named generically.
        if (f.Narrowed)
        {
            sb.Append("<div class=\"mo-active\">");
            if (f.Tag > 0 && listing.Tags.FirstOrDefault(t => t.Id == f.Tag) is { } tag)
                sb.Append(ActiveChip(ctx, tag.Kind == "person" ? "user" : "tag", tag.Name, f.Query(tag: 0)));
            if (f.From.Length > 0)
                sb.Append(ActiveChip(ctx, "camera", ctx.T("moments.filter.from", f.From == "gastgeber" ? MomentsSettings.Hosts(ctx) : long.TryParse(f.From, out var fromId) && listing.Guests.TryGetValue(fromId, out var fromGuest) ? fromGuest.Name : ctx.T("moments.filter.aGuest")), f.Query(from: "")));
            if (f.Hearts)
                sb.Append(ActiveChip(ctx, "heart", ctx.T("moments.myHearts"), f.Query(hearts: false)));
            sb.Append("</div>");
        }

        // The tag in use is left out of the choices, and since Filter holds a single tag, choosing
        // another one replaces it. People (the first 40) and keywords (the first 24) are ordered
        // by count, then by name. The hearts chip is offered only while the hearts filter is off
        // and the viewer has hearted something.
        var tags = listing.Tags.Where(t => counts.ContainsKey(t.Id) && t.Id != f.Tag).OrderByDescending(t => counts[t.Id]).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var people = tags.Where(t => t.Kind == "person").ToList();
        var topics = tags.Where(t => t.Kind != "person").ToList();
        var hearted = !f.Hearts && listing.Hearts.Values.Any(h => h.Contains(v.Id));
        if (people.Count + topics.Count == 0 && !hearted)
            return sb.ToString();

        sb.Append("<div class=\"mo-filters\">");
        if (hearted)
            sb.Append("<a class=\"mo-chip\" href=\"").Append(Base).Append(M.H(f.Query(hearts: true))).Append("\"><i class=\"ti ti-heart\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.myHearts")).Append("</a>");
        foreach (var p in people.Take(40))
            sb.Append("<a class=\"mo-chip person\" href=\"").Append(Base).Append(M.H(f.Query(tag: p.Id))).Append("\"><i class=\"ti ti-user\" aria-hidden=\"true\"></i> ").Append(M.H(p.Name)).Append(" <small>").Append(counts[p.Id]).Append("</small></a>");
        foreach (var t in topics.Take(24))
            sb.Append("<a class=\"mo-chip\" href=\"").Append(Base).Append(M.H(f.Query(tag: t.Id))).Append("\"><i class=\"ti ti-tag\" aria-hidden=\"true\"></i> ").Append(M.H(t.Name)).Append(" <small>").Append(counts[t.Id]).Append("</small></a>");
        return sb.Append("</div>").ToString();
    }

    /// <summary>One of the narrowings that are in effect, with a way to take it off again.</summary>
    static string ActiveChip(IPluginContext ctx, string icon, string label, string query)
        => "<a class=\"mo-chip on\" href=\"" + Base + M.H(query) + "\" title=\"" + ctx.T("moments.filter.remove") + "\">" +
           "<i class=\"ti ti-" + icon + "\" aria-hidden=\"true\"></i> " + M.H(label) + " <i class=\"ti ti-x\" aria-hidden=\"true\"></i></a>";

    static async Task<PluginResult> PhotoAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        var v = await ViewerAsync(ctx, store, ct);
        if (v == null)
            return ToLogin(ctx);

        // An unreadable id, a missing photo and a photo the viewer may not see under Viewer.CanSee
        // all give the same 404.
        if (!long.TryParse(ctx.Request.R("id"), NumberStyles.None, CultureInfo.InvariantCulture, out var idValue) || await store.PhotoAsync(idValue, ct) is not { } p || !v.CanSee(p))
            return PluginResult.NotFound();

        var f = Filter.Of(ctx.Request);
        string? error = null;
        // The filter for the answer comes from the q field, not from the request URL, because the
        // script's heart post goes to the bare photo path without a query.
        if (ctx.Request.IsPost)
        {
            // The filter the page was opened with travels in the form's q field.
            var back = Filter.Of(new RequestData { Query = ParseQuery(ctx.Request.F("q")) });
            var (done, err) = await PostOnPhotoAsync(ctx, store, v, p, ct);
            // The script's heart post gets JSON instead of a redirect. The heart state is read
            // from the store rather than the snapshot, which may still hold the count from before
            // the toggle.
            if (ctx.Request.F("ajax") == "1" && ctx.Request.Action == "heart")
            {
                var hearts = (await store.Hearts.QueryAsync(DataQuery.Everything.Eq("photo_id", p.Id), ct)).Select(r => r.Int("guest_id")).ToList();
                return PluginResult.Json(new JsonObject { ["ok"] = err == null, ["error"] = err, ["on"] = hearts.Contains(v.Id), ["count"] = hearts.Count });
            }
            if (err == null)
            {
                // After a delete, the owner of a guest photo lands on their own photos and anyone
                // else on the list they came from, with ok=geloescht for the notice. The '?' test
                // picks the joiner because back.Query() may be empty.
                if (done == "geloescht")
                {
                    var to = v.Guest is { } own && p.GuestId == own.Id ? Base + "/meine" : Base + back.Query();
                    return PluginResult.Redirect(to + (to.Contains('?') ? "&" : "?") + "ok=geloescht");
                }
                var q = back.Query();
                // A successful post redirects back to the photo with the filter and an ok code, so
                // reloading the page doesn't repeat the post. An empty done, as from an admin
                // action posted by a guest, redirects without a notice.
                return PluginResult.Redirect(Base + "/foto/" + p.Id + q + (done.Length > 0 ? Sep(q) + "ok=" + done : ""));
            }
            (error, f, p) = (err, back, await store.PhotoAsync(p.Id, ct) ?? p);
        }

        // After an error the page is rendered directly with the message, using the filter from q
        // and the photo read again in case the post changed it. The page title is the caption, or
        // the gallery title when there is none.
        return Frame(ctx, await PhotoPageAsync(ctx, store, v, p, f, error, ct), p.Caption.Length > 0 ? p.Caption : MomentsSettings.GalleryTitle(ctx));
    }

    /// <summary>The separator before the next parameter: '?' for an empty query, '&amp;' after one.</summary>
    static string Sep(string query) => query.Length == 0 ? "?" : "&";

    /// <summary>A query string into its decoded keys and values.</summary>
    static IReadOnlyDictionary<string, string> ParseQuery(string? q)
    {
        // Splits at every '&' and at the first '=' of each pair, and unescapes both sides with
        // Uri.UnescapeDataString, which leaves '+' as it is. A key given twice keeps its last
        // value. For example, '?tag=5&von=gastgeber&x' gives tag=5, von=gastgeber and x=''.
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in (q ?? "").TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = kv.Split('=', 2);
            d[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
        }
        return d;
    }

    static async Task<(string done, string? error)> PostOnPhotoAsync(IPluginContext ctx, MomentsStore store, Viewer v, Photo p, CancellationToken ct)
    {
        // Returns a done code for the redirect's ok parameter, or an error message for the page;
        // ('', null) means nothing happened and nothing is said. Every action checks its own
        // permission here, because the page only hides buttons and a post can still send any
        // action.
        switch (ctx.Request.Action)
        {
            case "heart":
                // Hearts are allowed only on approved photos. ToggleHeartAsync adds or removes the
                // heart under v.Id, which is also the id the listings match hearts against.
                if (!p.Approved)
                    return ("", ctx.T("moments.err.heartPending"));
                await store.ToggleHeartAsync(p.Id, v.Id, ct);
                return ("herz", null);

            case "comment":
                // Only admins may comment on a photo that isn't approved. The text is clipped to
                // 1000 characters by M.Clip, and an empty result is refused. With commentApproval
                // on, a guest's comment is stored as pending and counted nowhere until approved,
                // since the snapshot counts visible comments only.
                if (!p.Approved && !v.Admin)
                    return ("", ctx.T("moments.err.commentPending"));
                var text = M.Clip(ctx.Request.F("text"), 1000);
                if (text.Length == 0)
                    return ("", ctx.T("moments.err.writeSomething"));
                var pending = ctx.Settings.GetBool("commentApproval") && !v.Admin;
                await store.Comments.InsertAsync(new() { ["photo_id"] = p.Id, ["guest_id"] = v.Id, ["text"] = text, ["status"] = pending ? "pending" : "visible", ["created"] = DateTime.UtcNow }, ct);
                return (pending ? "kommentar-pruefung" : "kommentar", null);

            case "uncomment":
                // The comment must exist and belong to this photo, so a comment id from another
                // photo is reported as gone. Only its author or an admin may delete it.
                if (!long.TryParse(ctx.Request.F("comment"), out var cid) || await store.CommentAsync(cid, ct) is not { } c || c.PhotoId != p.Id)
                    return ("", ctx.T("moments.err.commentGone"));
                if (!v.Admin && (v.Guest == null || c.GuestId != v.Guest.Id))
                    return ("", ctx.T("moments.err.notYourComment"));
                await store.Comments.DeleteAsync(c.Id, ct);
                return ("kommentar-weg", null);

            case "tag":
                if (!v.Admin && !ctx.Settings.GetBool("guestTags"))
                    return ("", ctx.T("moments.err.taggingOff"));
                // M.Name limits the name to 40 characters, and fewer than two characters is
                // refused. An existing tag found by TagByNameAsync is reused whatever its kind.
                var name = M.Name(ctx.Request.F("tag"), 40);
                if (name.Length < 2)
                    return ("", ctx.T("moments.err.tagName"));
                // For a new name, the guests' lists of people are searched ignoring case. A hit
                // becomes a person tag spelled as on the list, so a lowercase entry is stored in
                // the listed spelling. Any other name becomes a topic tag, which only admins may
                // create unless newTags is on.
                if (await store.TagByNameAsync(name, ct) is not { } existing)
                {
                    // A name on a guest's list of people becomes a person tag, spelled as on that list.
                    var allNames = (await store.GuestsAsync(ct)).SelectMany(g => g.PeopleList);
                    var person = allNames.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                    if (person == null && !v.Admin && !ctx.Settings.GetBool("newTags"))
                        return ("", ctx.T("moments.err.tagFromList"));
                    existing = await store.EnsureTagAsync(person ?? name, person == null ? "topic" : "person", ct);
                }
                // A photo holds at most 30 marks, and a thirty-first is refused.
                if ((await store.TagsOfPhotoAsync(p.Id, ct)).Count >= 30)
                    return ("", ctx.T("moments.err.tooManyTags"));
                await store.AddTagAsync(p.Id, existing.Id, v.Id, ct);
                return ("markiert", null);

            case "untag":
                // A missing or unreadable mark id returns ('', null) without a message. A mark
                // that is already gone reports entfernt, so a second click ends with the same
                // notice as the first.
                if (!long.TryParse(ctx.Request.F("mark"), out var mid))
                    return ("", null);
                if ((await store.TagsOfPhotoAsync(p.Id, ct)).FirstOrDefault(m => m.Id == mid) is not { } mark)
                    return ("entfernt", null);
                // The photo's owner may remove any tag; everyone else only their own.
                if (!v.Owns(p) && (v.Guest == null || mark.By != v.Guest.Id))
                    return ("", ctx.T("moments.err.notYourTag"));
                await store.PhotoTags.DeleteAsync(mark.Id, ct);
                return ("entfernt", null);

            // Captions and deletion belong to the owner under Viewer.Owns. The caption is stored
            // as one line of at most 200 characters through M.Line.
            case "caption":
                if (!v.Owns(p))
                    return ("", ctx.T("moments.err.captionOwner"));
                await store.Photos.UpdateAsync(p.Id, new() { ["caption"] = M.Line(ctx.Request.F("caption"), 200) }, ct);
                return ("text", null);

            case "delete":
                if (!v.Owns(p))
                    return ("", ctx.T("moments.err.deleteOwner"));
                await store.DeletePhotoAsync(ctx.Files, p, ct);
                return ("geloescht", null);

            // For anyone but an admin, the admin actions break out to ('', null), so such a post
            // just redirects back without a message. feature flips the current flag, while approve
            // and hide go through SetStatusAsync.
            case "approve":
                if (v.Admin) { await store.SetStatusAsync(p, "approved", ct); return ("freigegeben", null); }
                break;
            case "hide":
                if (v.Admin) { await store.SetStatusAsync(p, "hidden", ct); return ("ausgeblendet", null); }
                break;
            case "feature":
                if (v.Admin) { await store.Photos.UpdateAsync(p.Id, new() { ["featured"] = !p.Featured }, ct); return ("highlight", null); }
                break;
        }

        return ("", null);
    }

    /// <summary>One photo with prev/next over the listing, its hearts, tags and comments.</summary>
    static async Task<string> PhotoPageAsync(IPluginContext ctx, MomentsStore store, Viewer v, Photo p, Filter f, string? error, CancellationToken ct)
    {
        // The listing is computed with the filter the photo was opened from, so the arrows and the
        // 'n / total' position walk that list. A photo outside it (pending, hidden or filtered
        // out) has index -1 and gets neither a position nor arrows.
        var sb = new StringBuilder();
        var listing = await ListingAsync(ctx, store, v, f, ct);
        var query = f.Query();
        var index = listing.Photos.FindIndex(x => x.Id == p.Id);
        var prev = index > 0 ? listing.Photos[index - 1] : null;
        var next = index >= 0 && index < listing.Photos.Count - 1 ? listing.Photos[index + 1] : null;
        var hearts = listing.Hearts.TryGetValue(p.Id, out var hs) ? hs : [];
        var mine = hearts.Contains(v.Id);
        var author = AuthorName(ctx, p.GuestId, listing.Guests);
        // Every form on the page carries the filter in q together with the antiforgery token, and
        // PhotoAsync reads q back on the post.
        var form = "<input type=\"hidden\" name=\"q\" value=\"" + M.H(query) + "\">" + ctx.Antiforgery;

        (string home, string name) = !p.Approved && !v.Admin ? (Base + "/meine", ctx.T("moments.toMine")) : f.Album > 0 && await store.AlbumAsync(f.Album, ct) is { } inAlbum
            ? (Base + f.Query(), inAlbum.Name) : (Base + f.Query(), ctx.T(f.All || f.Narrowed ? "moments.allPhotos" : "moments.toGallery"));
        // The back link goes to /meine for a non-admin on an unapproved photo, to the album by
        // name when the filter holds one, and otherwise to the all-photos list or the gallery.
        sb.Append("<div class=\"mo-photo-page\"><p class=\"mo-back\"><a href=\"").Append(M.H(home)).Append("\"><i class=\"ti ti-chevron-left\" aria-hidden=\"true\"></i> ").Append(M.H(name)).Append("</a>");
        if (index >= 0)
            sb.Append("<span class=\"mo-pos\">").Append(index + 1).Append(" / ").Append(listing.Photos.Count).Append("</span>");
        sb.Append("</p>").Append(Notice(ctx));
        if (error != null)
            sb.Append(Err(error));
        if (p.Pending)
            sb.Append("<p class=\"mo-alert\"><i class=\"ti ti-hourglass\" aria-hidden=\"true\"></i> ").Append(ctx.T(v.Admin ? "moments.photo.pendingHosts" : "moments.photo.pendingGuest")).Append("</p>");
        if (p.Status == "hidden")
            sb.Append("<p class=\"mo-alert\"><i class=\"ti ti-eye-off\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.photo.hiddenNote")).Append("</p>");

        var alt = p.Caption.Length > 0 ? p.Caption : ctx.T("moments.photo.by", author);
        // Both stage variants ask for size v, the view image, as the picture or the poster. width
        // and height are written only when both are known, so the browser can reserve the space.
        // The link inside the video element is its fallback content for browsers that can't play
        // it.
        if (p.IsVideo)
            sb.Append("<figure class=\"mo-stage\" data-mo-stage><video controls playsinline preload=\"metadata\" poster=\"").Append(Base).Append("/bild/").Append(p.Id).Append("/v\" src=\"").Append(Base).Append("/video/").Append(p.Id).Append("\" aria-label=\"").Append(M.H(alt)).Append("\"")
                .Append(p.Width > 0 && p.Height > 0 ? " width=\"" + p.Width + "\" height=\"" + p.Height + "\"" : "").Append(">")
                .Append("<a href=\"").Append(Base).Append("/video/").Append(p.Id).Append("\">").Append(ctx.T("moments.video.open")).Append("</a></video>");
        else
            sb.Append("<figure class=\"mo-stage\" data-mo-stage><img src=\"").Append(Base).Append("/bild/").Append(p.Id).Append("/v\" alt=\"").Append(M.H(alt)).Append("\"")
                .Append(p.Width > 0 && p.Height > 0 ? " width=\"" + p.Width + "\" height=\"" + p.Height + "\"" : "").Append(">");
        if (prev != null)
            sb.Append("<a class=\"mo-nav prev\" rel=\"prev\" href=\"").Append(Base).Append("/foto/").Append(prev.Id).Append(M.H(query)).Append("\" aria-label=\"").Append(ctx.T("moments.photo.prev")).Append("\"><i class=\"ti ti-chevron-left\"></i></a>");
        if (next != null)
            sb.Append("<a class=\"mo-nav next\" rel=\"next\" href=\"").Append(Base).Append("/foto/").Append(next.Id).Append(M.H(query)).Append("\" aria-label=\"").Append(ctx.T("moments.photo.next")).Append("\"><i class=\"ti ti-chevron-right\"></i></a>");
        sb.Append("</figure>");

        sb.Append("<div class=\"mo-detail\"><div class=\"mo-info\" id=\"mo-info\">");
        sb.Append("<div class=\"mo-by\"><span class=\"mo-avatar\">").Append(M.H(M.Initials(author))).Append("</span><div><strong><a href=\"").Append(Base).Append("?von=").Append(p.GuestId == 0 ? "gastgeber" : M.N(p.GuestId)).Append("\">").Append(M.H(author)).Append("</a></strong><small>").Append(M.H(M.Taken(ctx, p.Taken))).Append("</small></div></div>");
        if (p.AlbumId > 0 && await store.AlbumAsync(p.AlbumId, ct) is { } inAlbum2)
            sb.Append("<p class=\"mo-in-album\"><i class=\"ti ti-album\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.album")).Append(" <a href=\"").Append(Base).Append("?album=").Append(inAlbum2.Id).Append("\">").Append(M.H(inAlbum2.Name)).Append("</a></p>");
        if (p.Caption.Length > 0)
            sb.Append("<p class=\"mo-caption\">").Append(M.H(p.Caption)).Append("</p>");

        sb.Append("<div class=\"mo-actions\" id=\"herz\">");
        // The heart button appears only for approved photos, which matches PostOnPhotoAsync. Its
        // tooltip names the distinct hearters. With no hearts the label is the like text, which
        // data-mo-like keeps so the script can restore it.
        if (p.Approved)
        {
            var who = string.Join(", ", hearts.Select(g => AuthorName(ctx, g, listing.Guests)).Distinct());
            var like = ctx.T("moments.like");
            sb.Append("<form method=\"post\" class=\"mo-inline\">").Append(form)
                .Append("<button class=\"mo-heart").Append(mine ? " on" : "").Append("\" name=\"action\" value=\"heart\" type=\"submit\" data-mo-like=\"").Append(M.H(like)).Append("\" aria-pressed=\"").Append(mine ? "true" : "false").Append("\"").Append(who.Length > 0 ? " title=\"" + M.H(who) + "\"" : "").Append("><i class=\"ti ti-heart").Append(mine ? "-filled" : "").Append("\" aria-hidden=\"true\"></i> ")
                .Append(hearts.Count > 0 ? hearts.Count.ToString(CultureInfo.InvariantCulture) : like)
                .Append("</button></form>");
        }
        // The owner can always download. Others can download only while the download setting isn't
        // off, which matches DownloadAsync.
        if (MomentsSettings.DownloadMode(ctx) != "off" || v.Owns(p))
            sb.Append("<a class=\"mo-btn ghost\" href=\"").Append(Base).Append("/download/").Append(p.Id).Append("\" download><i class=\"ti ti-download\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.download")).Append("</a>");

        // Admins get approve on an unapproved photo and hide on an approved one, and the feature
        // toggle in either case.
        if (v.Admin)
        {
            if (!p.Approved)
                sb.Append(Act(form, "approve", "ti-check", ctx.T("moments.approve"), true));
            else
                sb.Append(Act(form, "hide", "ti-eye-off", ctx.T("moments.hide")));
            sb.Append(Act(form, "feature", p.Featured ? "ti-star-off" : "ti-star", ctx.T(p.Featured ? "moments.photo.unfeature" : "moments.photo.feature")));
        }
        // The confirmation opens INSIDE its block (.mo-confirm below 600px), not hanging over the photo's edge.
        if (v.Owns(p))
            sb.Append("<details class=\"mo-confirm\"><summary class=\"mo-btn ghost danger\"><i class=\"ti ti-trash\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.delete")).Append("</summary>")
                .Append("<form method=\"post\">").Append(form).Append("<p>").Append(ctx.T("moments.photo.deleteForAll")).Append("</p><button class=\"mo-btn danger\" name=\"action\" value=\"delete\" type=\"submit\">").Append(ctx.T("moments.photo.deleteYes")).Append("</button></form></details>");
        sb.Append("</div>");

        if (v.Owns(p))
            sb.Append("<details class=\"mo-edit\"><summary><i class=\"ti ti-pencil\" aria-hidden=\"true\"></i> ").Append(ctx.T(p.Caption.Length > 0 ? "moments.caption.change" : "moments.caption.write")).Append("</summary>")
                .Append("<form method=\"post\" class=\"mo-row\">").Append(form).Append("<input type=\"hidden\" name=\"action\" value=\"caption\"><input name=\"caption\" maxlength=\"200\" value=\"").Append(M.H(p.Caption)).Append("\" placeholder=\"").Append(ctx.T("moments.caption.placeholder")).Append("\" aria-label=\"").Append(ctx.T("moments.caption")).Append("\"><button class=\"mo-btn\" type=\"submit\">").Append(ctx.T("moments.save")).Append("</button></form></details>");

        // An approved photo's marks come from the snapshot. For any other photo they are read from
        // the store, since the snapshot keeps only marks on approved photos.
        var marks = p.Approved ? listing.MarksByPhoto[p.Id].ToList() : (await store.TagsOfPhotoAsync(p.Id, ct)).ToList();
        var tagById = listing.Tags.ToDictionary(t => t.Id);
        var canTag = v.Admin || ctx.Settings.GetBool("guestTags");
        sb.Append("<section class=\"mo-tags\" id=\"mo-tags\"><h2>").Append(ctx.T("moments.tags.heading")).Append("</h2><div class=\"mo-chiprow\">");
        // Marks whose tag isn't among the snapshot's tags are skipped. People come before
        // keywords, each sorted by name ignoring case. A remove button appears on every mark for
        // the photo's owner, and for a guest on the marks they set themselves, the same rule untag
        // enforces.
        foreach (var m in marks.Where(m => tagById.ContainsKey(m.TagId)).OrderBy(m => tagById[m.TagId].Kind == "person" ? 0 : 1).ThenBy(m => tagById[m.TagId].Name, StringComparer.OrdinalIgnoreCase))
        {
            var t = tagById[m.TagId];
            sb.Append("<span class=\"mo-chip").Append(t.Kind == "person" ? " person" : "").Append("\"><a href=\"").Append(Base).Append("?tag=").Append(t.Id).Append("\"><i class=\"ti ti-").Append(t.Kind == "person" ? "user" : "tag").Append("\" aria-hidden=\"true\"></i> ").Append(M.H(t.Name)).Append("</a>");
            if (v.Owns(p) || (v.Guest != null && m.By == v.Guest.Id))
                sb.Append("<form method=\"post\">").Append(form).Append("<input type=\"hidden\" name=\"mark\" value=\"").Append(m.Id).Append("\"><button name=\"action\" value=\"untag\" type=\"submit\" aria-label=\"").Append(ctx.T("moments.tags.removeName", M.H(t.Name))).Append("\" title=\"").Append(ctx.T("moments.remove")).Append("\"><i class=\"ti ti-x\"></i></button></form>");
            sb.Append("</span>");
        }
        if (marks.Count == 0)
            sb.Append("<span class=\"mo-muted\">").Append(ctx.T("moments.tags.none")).Append("</span>");
        sb.Append("</div>");

        if (canTag)
        {
            // Suggestions: the names on the active guests' lists of people and the tags in use.
            var used = listing.MarksByPhoto.SelectMany(g => g).Select(m => m.TagId).ToHashSet();
            // The suggestions are the names on active guests' lists of people plus every tag
            // marked on some approved photo, merged ignoring case and sorted. They only fill the
            // datalist; PostOnPhotoAsync decides what is accepted.
            var known = listing.Guests.Values.Where(g => g.Active).SelectMany(g => g.PeopleList).Concat(listing.Tags.Where(t => used.Contains(t.Id)).Select(t => t.Name)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            sb.Append("<form method=\"post\" class=\"mo-row\">").Append(form).Append("<input type=\"hidden\" name=\"action\" value=\"tag\"><input name=\"tag\" list=\"mo-names\" maxlength=\"40\" autocomplete=\"off\" placeholder=\"").Append(ctx.T(ctx.Settings.GetBool("newTags") || v.Admin ? "moments.tags.placeholderNew" : "moments.tags.placeholderList")).Append("\" aria-label=\"").Append(ctx.T("moments.tags.field")).Append("\"><button class=\"mo-btn\" type=\"submit\"><i class=\"ti ti-tag\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.tags.submit")).Append("</button></form><datalist id=\"mo-names\">");
            foreach (var n in known)
                sb.Append("<option value=\"").Append(M.H(n)).Append("\">");
            sb.Append("</datalist>");
        }
        sb.Append("</section></div>");

        var guests = listing.Guests;
        // The visible comments are listed, plus every comment for an admin and a guest's own
        // pending or hidden ones, which appear dimmed with their status.
        var comments = (await store.CommentsOfPhotoAsync(p.Id, ct)).Where(c => c.Visible || v.Admin || (v.Guest != null && c.GuestId == v.Guest.Id)).ToList();
        sb.Append("<section class=\"mo-comments\" id=\"mo-comments\"><h2>").Append(ctx.T("moments.comments")).Append(comments.Count > 0 ? " (" + comments.Count + ")" : "").Append("</h2>");
        if (comments.Count == 0)
            sb.Append("<p class=\"mo-muted\">").Append(ctx.T("moments.comments.none")).Append("</p>");
        sb.Append("<ul class=\"mo-commentlist\">");
        foreach (var c in comments)
        {
            var who = AuthorName(ctx, c.GuestId, guests);
            sb.Append("<li").Append(c.Visible ? "" : " class=\"waiting\"").Append("><span class=\"mo-avatar small\">").Append(M.H(M.Initials(who))).Append("</span><div><p class=\"mo-comment-head\"><strong>").Append(M.H(who)).Append("</strong> <small>").Append(M.H(M.Ago(ctx, c.Created))).Append(c.Status == "pending" ? " · " + ctx.T("moments.status.waiting") : c.Status == "hidden" ? " · " + ctx.T("moments.status.hidden") : "").Append("</small></p><p>").Append(M.Text(c.Text)).Append("</p></div>");
            // The delete button follows the uncomment rule: an admin, or the comment's own author.
            if (v.Admin || (v.Guest != null && c.GuestId == v.Guest.Id))
                sb.Append("<form method=\"post\">").Append(form).Append("<input type=\"hidden\" name=\"comment\" value=\"").Append(c.Id).Append("\"><button name=\"action\" value=\"uncomment\" type=\"submit\" class=\"mo-x\" aria-label=\"").Append(ctx.T("moments.comments.delete")).Append("\" title=\"").Append(ctx.T("moments.delete")).Append("\"><i class=\"ti ti-trash\"></i></button></form>");
            sb.Append("</li>");
        }
        sb.Append("</ul>");
        // The comment form follows the same rule as the comment action: any approved photo, or any
        // photo for an admin.
        if (p.Approved || v.Admin)
            sb.Append("<form method=\"post\" class=\"mo-comment-form\">").Append(form).Append("<input type=\"hidden\" name=\"action\" value=\"comment\"><textarea name=\"text\" rows=\"2\" maxlength=\"1000\" required placeholder=\"").Append(ctx.T("moments.comments.placeholder")).Append("\" aria-label=\"").Append(ctx.T("moments.comment")).Append("\"></textarea>")
                .Append("<button class=\"mo-btn\" type=\"submit\"><i class=\"ti ti-send\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.comments.send")).Append("</button></form>");
        // The script binds once per stage (data-ready). Arrow clicks, arrow keys and sideways
        // swipes replace the history entry instead of adding to it, and hearts go through fetch. A
        // swipe counts when it moves more than 50 pixels sideways and 1.5 times more than
        // vertically, and touches that start on the video are ignored. The heart post appends
        // action=heart itself because FormData built from the form leaves out the pressed button.
        // A failed fetch falls back to a normal submit. An ok code scrolls to its section and is
        // then removed from the address bar.
        sb.Append("</section></div></div>")
        .Append("<script>(function(){var st=document.querySelector('[data-mo-stage]');if(!st||st.dataset.ready)return;st.dataset.ready='1';\n")
        .Append("// stepping from photo to photo REPLACES the history entry: thirty swipes used to be thirty presses of \"back\" before the gallery came again\n")
        .Append("function go(rel){var a=st.querySelector('a[rel='+rel+']');if(a)location.replace(a.href);}\n")
        .Append("document.addEventListener('click',function(e){var a=e.target&&e.target.closest?e.target.closest('a.mo-nav'):null;\n")
        .Append("if(!a||e.defaultPrevented||e.button!==0||e.metaKey||e.ctrlKey||e.shiftKey||e.altKey)return;e.preventDefault();location.replace(a.href);});\n")
        .Append("document.addEventListener('keydown',function(e){var t=e.target&&e.target.tagName;if(t==='INPUT'||t==='TEXTAREA'||t==='VIDEO'||e.altKey||e.ctrlKey||e.metaKey)return;if(e.key==='ArrowLeft')go('prev');else if(e.key==='ArrowRight')go('next');});\n")
        .Append("var x0=null,y0=0;st.addEventListener('touchstart',function(e){if(e.target&&e.target.tagName==='VIDEO'){x0=null;return;}if(e.touches.length===1){x0=e.touches[0].clientX;y0=e.touches[0].clientY;}},{passive:true});\n")
        .Append("st.addEventListener('touchend',function(e){if(x0===null)return;var dx=e.changedTouches[0].clientX-x0,dy=e.changedTouches[0].clientY-y0;x0=null;if(Math.abs(dx)>50&&Math.abs(dx)>Math.abs(dy)*1.5)go(dx>0?'prev':'next');},{passive:true});\n")
        .Append("var hb=document.querySelector('.mo-heart');if(hb&&window.fetch){hb.form.addEventListener('submit',function(e){e.preventDefault();var fd=new FormData(hb.form);fd.append('action','heart');fd.append('ajax','1');\n")
        .Append("fetch(location.pathname,{method:'POST',body:fd,credentials:'same-origin'}).then(function(r){return r.json();}).then(function(r){if(!r.ok)return;hb.classList.toggle('on',r.on);hb.setAttribute('aria-pressed',r.on?'true':'false');\n")
        .Append("hb.innerHTML='<i class=\"ti ti-heart'+(r.on?'-filled':'')+'\" aria-hidden=\"true\"></i> ';hb.appendChild(document.createTextNode(r.count>0?String(r.count):(hb.getAttribute('data-mo-like')||'')));}).catch(function(){hb.form.submit();});});}\n")
        .Append("var ok=new URLSearchParams(location.search).get('ok'),target={markiert:'mo-tags',entfernt:'mo-tags',kommentar:'mo-comments','kommentar-pruefung':'mo-comments','kommentar-weg':'mo-comments',text:'mo-info'}[ok||''];\n")
        .Append("if(target){var el=document.getElementById(target);if(el)el.scrollIntoView({block:'start'});}\n")
        .Append("if(ok&&history.replaceState){var u=new URL(location.href);u.searchParams.delete('ok');history.replaceState(null,'',u.pathname+u.search);}\n")
        .Append("})();</script>");
        return sb.ToString();
    }

    /// <summary>A form with one button that posts an action on the photo.</summary>
    static string Act(string form, string action, string icon, string label, bool primary = false)
        => "<form method=\"post\" class=\"mo-inline\">" + form + "<button class=\"mo-btn" + (primary ? "" : " ghost") + "\" name=\"action\" value=\"" + action + "\" type=\"submit\"><i class=\"ti " + icon + "\" aria-hidden=\"true\"></i> " + M.H(label) + "</button></form>";

    static async Task<PluginResult> MineAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        var v = await ViewerAsync(ctx, store, ct);
        if (v == null)
            return ToLogin(ctx);
        // PhotosOfGuestAsync under v.Id gives this viewer's uploads in every status. The
        // unfiltered zeit listing only supplies heart and comment counts for the tiles and the
        // number of hearted photos.
        var mine = await store.PhotosOfGuestAsync(v.Id, ct);
        var listing = await ListingAsync(ctx, store, v, new Filter(0, "", "zeit", false, 1), ct);
        var hearted = listing.Hearts.Count(kv => kv.Value.Contains(v.Id));

        var sb = new StringBuilder(Head(ctx, v, ctx.T("moments.myPhotos"), "")).Append(Notice(ctx));
        sb.Append("<div class=\"mo-welcome-actions left\">");
        if (v.Admin || ctx.Settings.GetBool("guestUpload"))
            sb.Append("<a class=\"mo-btn\" href=\"").Append(Base).Append("/hochladen\"><i class=\"ti ti-camera-plus\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.uploadPhotos")).Append("</a>");
        if (hearted > 0)
            sb.Append("<a class=\"mo-btn ghost\" href=\"").Append(Base).Append("?herzen=1\"><i class=\"ti ti-heart\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.myHearts")).Append(" (").Append(hearted).Append(")</a>");
        // Sign-out is offered only to a guest, which matches SignOutAsync, since that only ends a
        // guest's session.
        if (v.Guest != null)
            sb.Append("<a class=\"mo-btn ghost\" href=\"").Append(Base).Append("/abmelden\"><i class=\"ti ti-logout\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.signOut")).Append("</a>");
        sb.Append("</div>");

        if (mine.Count == 0)
            sb.Append("<div class=\"mo-empty\"><i class=\"ti ti-camera\" aria-hidden=\"true\"></i><p>").Append(ctx.T("moments.mine.none")).Append("</p></div>");
        else
        {
            var todo = mine.Count(p => p.Pending);
            // The summary counts all of the viewer's uploads and adds how many wait for approval.
            // Each tile is badged waiting or hidden to match its status.
            sb.Append("<p class=\"mo-muted\">").Append(M.Count(ctx, mine.Count, "moments.count.photo.")).Append(todo > 0 ? ", " + ctx.T("moments.mine.waiting", M.N(todo)) : "").Append(".</p><div class=\"mo-grid\">");
            foreach (var p in mine)
                sb.Append(Tile(ctx, p, "", listing, p.Pending ? ctx.T("moments.status.waiting") : p.Status == "hidden" ? ctx.T("moments.status.hidden") : null));
            sb.Append("</div>");
        }

        return Frame(ctx, sb.ToString(), ctx.T("moments.myPhotos"));
    }

    /// <summary>The upload page, and the endpoints its script posts photos and video parts to.</summary>
    static async Task<PluginResult> UploadAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        // A post without a viewer gets JSON with 403, since upload posts come from the script. A
        // page request is sent to sign in instead.
        if (await ViewerAsync(ctx, store, ct) is not { } v)
            return ctx.Request.IsPost ? PluginResult.Json(new JsonObject { ["ok"] = false, ["error"] = ctx.T("moments.upload.signInFirst") }, 403) : ToLogin(ctx);

        var allowed = v.Admin || ctx.Settings.GetBool("guestUpload");

        // One photo per request:
        if (ctx.Request.IsPost && ctx.Request.Action == "upload")
        {
            // ajax=1 selects a JSON answer, while a plain form post gets a redirect or an error
            // page from Answer. MomentsUpload.SaveAsync handles the one file of this request and
            // reports an error or whether the file waits for approval.
            var ajax = ctx.Request.F("ajax") == "1";
            if (!allowed)
                return Answer(ctx, ajax, ctx.T("moments.upload.closed"), false);
            var done = await MomentsUpload.SaveAsync(ctx, store, v, ct);
            return Answer(ctx, ajax, done.Error, done.Pending);
        }

        // A video in parts: start, the parts, done.
        if (ctx.Request.IsPost && ctx.Request.Action is "vstart" or "vpart" or "vdone")
        {
            // Videos arrive in three kinds of post: vstart and vpart answer with MomentsVideo's
            // own JSON, and vdone goes through Answer like a photo. Each post checks the upload
            // permission again, so closing uploads stops a video partway through.
            if (!allowed) return PluginResult.Json(new JsonObject { ["ok"] = false, ["error"] = ctx.T("moments.upload.closed") });
            if (ctx.Request.Action == "vstart") return PluginResult.Json(await MomentsVideo.StartAsync(ctx, store, v, ct));
            if (ctx.Request.Action == "vpart") return PluginResult.Json(await MomentsVideo.PartAsync(ctx, store, v, ct));
            var (t, p) = await MomentsVideo.DoneAsync(ctx, store, v, ct);
            return Answer(ctx, true, t, p);
        }

        var sb = new StringBuilder(Head(ctx, v, ctx.T("moments.uploadPhotos"), ""));
        if (!allowed)
        {
            sb.Append("<div class=\"mo-empty\"><i class=\"ti ti-lock\" aria-hidden=\"true\"></i><p>").Append(ctx.T("moments.upload.closedThanks")).Append("</p></div>");
        }
        else
        {
            // The album preselection from ?album= is passed as a number, or 0 when it is missing
            // or unreadable, and MomentsUpload.Panel decides what to do with it.
            sb.Append(MomentsUpload.Panel(ctx, v, await store.AlbumsAsync(ct), long.TryParse(ctx.Request.Q("album"), NumberStyles.None, CultureInfo.InvariantCulture, out var album) ? album : 0));
        }
        return Frame(ctx, sb.ToString(), ctx.T("moments.uploadPhotos"));
    }

    /// <summary>
    /// The JSON carries ok, the error and whether the upload waits for approval. Without script,
    /// success goes to /meine, where pending uploads are shown, and an error gets a page with a
    /// link back to the upload form.
    /// </summary>
    static PluginResult Answer(IPluginContext ctx, bool ajax, string? error, bool pending)
    {
        if (ajax)
            return PluginResult.Json(new JsonObject { ["ok"] = error == null, ["error"] = error, ["pending"] = pending });
        return error == null
            ? PluginResult.Redirect(Base + "/meine")
            : Frame(ctx, Err(error) + "<p><a class=\"mo-btn\" href=\"" + Base + "/hochladen\">" + ctx.T("moments.back") + "</a></p>", ctx.T("moments.uploadPhotos"));
    }

    static async Task<PluginResult> ImageAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        // Without a viewer the answer is a bare 403 rather than a redirect, since images are
        // requested by img and video elements.
        if (await ViewerAsync(ctx, store, ct) is not { } v)
            return PluginResult.Status(403);
        Photo? p = null;
        if (!long.TryParse(ctx.Request.R("id"), NumberStyles.None, CultureInfo.InvariantCulture, out var idValue) || (p = await store.PhotoAsync(idValue, ct)) == null || !v.CanSee(p))
            return PluginResult.NotFound();
        // A video has only its poster as a picture: the thumbnail or view still, or a placeholder while there is none.
        if (p.IsVideo)
        {
            // A video has no image sizes besides t and v. t prefers the thumbnail and falls back
            // to the view still, and v does the reverse. With neither, a placeholder SVG is sent
            // with nosniff, a content security policy that allows only inline styles and sandboxes
            // it, and no-cache, so the browser asks again on the next view.
            if (ctx.Request.R("size") != "t" && ctx.Request.R("size") != "v") return PluginResult.NotFound();
            var shot = ctx.Request.R("size") == "t" ? (p.Thumb.Length > 0 ? p.Thumb : p.View) : (p.View.Length > 0 ? p.View : p.Thumb);
            return shot.Length > 0 ? await ServeAsync(ctx, shot, null, ct)
                : PluginResult.File(MomentsVideo.Placeholder, "image/svg+xml").WithHeader("X-Content-Type-Options", "nosniff").WithHeader("Content-Security-Policy", "default-src 'none'; style-src 'unsafe-inline'; sandbox").WithHeader("Cache-Control", "private, no-cache");
        }

        // For photos, t falls back from the thumbnail to the view to the original, and v from the
        // view to the original. o is the original, for the owner or when the download mode is
        // 'original'. Any other size, or an empty path, gives a 404.
        var file = ctx.Request.R("size") switch
        {
            "t" => p.Thumb.Length > 0 ? p.Thumb : p.View.Length > 0 ? p.View : p.File,
            "v" => p.View.Length > 0 ? p.View : p.File,
            "o" when v.Owns(p) || MomentsSettings.DownloadMode(ctx) == "original" => p.File,
            _ => "",
        };
        return file.Length == 0 ? PluginResult.NotFound() : await ServeAsync(ctx, file, null, ct);
    }

    static async Task<PluginResult> DownloadAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        if (await ViewerAsync(ctx, store, ct) is not { } v)
            return ToLogin(ctx);
        Photo? p = null;
        if (!long.TryParse(ctx.Request.R("id"), NumberStyles.None, CultureInfo.InvariantCulture, out var idValue) || (p = await store.PhotoAsync(idValue, ct)) == null || !v.CanSee(p))
            return PluginResult.NotFound();

        // The owner always gets the original; everyone else what the gallery's download setting allows.
        var mode = v.Owns(p) ? "original" : MomentsSettings.DownloadMode(ctx);
        // For a video, the view mode becomes original. The mode 'off', or any unknown value,
        // matches no case, gives an empty path and so a 404; the owner never reaches that, since
        // their mode is always original.
        if (p.IsVideo && mode == "view")
            mode = "original"; // A video has no reduced version.
        var file = mode switch
        {
            "original" => p.File,
            "view" when p.View.Length > 0 => p.View,
            "view" => p.File,
            _ => "",
        };
        if (file.Length == 0)
            return PluginResult.NotFound();

        // The file name is the event name made ASCII by DownloadName (or the localized photo or
        // video word), then a hyphen, the photo id through M.N, and the stored file's extension.
        var name = DownloadName(MomentsSettings.Event(ctx), ctx.T(p.IsVideo ? "moments.video" : "moments.photo")) + "-" + M.N(p.Id) + Path.GetExtension(file);
        return await ServeAsync(ctx, file, name, ct);
    }

    static async Task<PluginResult> VideoAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        if (await ViewerAsync(ctx, store, ct) is not { } v)
            return PluginResult.Status(403);
        // Only videos are streamed here, so a photo id gives a 404. ServeAsync recognises the
        // video by its path and sends no ETag.
        if (!long.TryParse(ctx.Request.R("id"), NumberStyles.None, CultureInfo.InvariantCulture, out var idValue) || await store.PhotoAsync(idValue, ct) is not { IsVideo: true } p || !v.CanSee(p))
            return PluginResult.NotFound();
        return await ServeAsync(ctx, p.File, null, ct);
    }

    /// <summary>
    /// The event's name as a file name: ASCII letters and digits, a hyphen between words, at most 40 characters; the fallback when nothing is left.
    /// </summary>
    static string DownloadName(string s, string fallback)
    {
        // FormD splits accented letters into a base letter and a combining mark. Letters and
        // digits are kept, and the marks and everything else are dropped, except that spaces, '&',
        // '-' and '_' become a single hyphen, never at the start and never doubled. For example,
        // 'Fête & Dinner 2' gives 'Fete-Dinner-2'. The result is trimmed of hyphens and cut to 40
        // characters.
        var sb = new StringBuilder();
        foreach (var c in s.Normalize(NormalizationForm.FormD))
        {
            if (char.IsAsciiLetterOrDigit(c))
                sb.Append(c);
            else if ((c is ' ' or '&' or '-' or '_') && sb.Length > 0 && sb[^1] != '-')
                sb.Append('-');
        }
        var name = sb.ToString().Trim('-');
        if (name.Length == 0)
            return fallback;
        return name.Length <= 40 ? name : name[..40];
    }

    // Videos are served without an ETag; images get one from their path and a week of private caching.
    internal static async Task<PluginResult> ServeAsync(IPluginContext ctx, string file, string? downloadName, CancellationToken ct)
    {
        // A path starting with 'v/' is a video: it gets its content type from MomentsVideo and no
        // ETag. Everything else gets its type from MomentsImage by lower-cased extension.
        // Downloads get no ETag either. An image's ETag is its path with '/' turned into '-', in
        // quotes, so 'a/b.jpg' becomes "a-b.jpg".
        bool video = file.StartsWith("v/", StringComparison.Ordinal);
        var etag = video || downloadName != null ? null : "\"" + file.Replace('/', '-') + "\"";
        // A request whose If-None-Match contains that tag gets a 304 with the same caching
        // headers, and the file is never opened. max-age=604800 is seven days in seconds, and
        // private keeps shared caches from storing it.
        if (etag != null && ctx.Request.Header("If-None-Match").Contains(etag, StringComparison.Ordinal))
            return PluginResult.Status(304).WithHeader("ETag", etag).WithHeader("Cache-Control", "private, max-age=604800");
        var stream = await ctx.Files.OpenAsync(file, ct);
        // A path the file store can't open gives a 404, even when the photo row exists.
        if (stream == null)
            return PluginResult.NotFound();
        var media = video ? MomentsVideo.ContentType(file) : MomentsImage.ContentType(Path.GetExtension(file).ToLowerInvariant());
        var r = PluginResult.FromStream(stream, media, downloadName).WithHeader("X-Content-Type-Options", "nosniff").WithHeader("Cache-Control", "private, max-age=604800");
        return etag == null ? r : r.WithHeader("ETag", etag);
    }

    /// <summary>
    /// Maps the ok code from a post's redirect to a success message above the page. herz and any
    /// unknown code show nothing.
    /// </summary>
    static string Notice(IPluginContext ctx)
        => ctx.Request.Q("ok") switch
        {
            "herz" => "",
            "kommentar" => Ok(ctx.T("moments.ok.comment")),
            "kommentar-pruefung" => Ok(ctx.T("moments.ok.commentPending")),
            "markiert" => Ok(ctx.T("moments.ok.tagged")),
            "entfernt" => Ok(ctx.T("moments.ok.removed")),
            "kommentar-weg" => Ok(ctx.T("moments.ok.commentDeleted")),
            "text" => Ok(ctx.T("moments.ok.caption")),
            "geloescht" => Ok(ctx.T("moments.ok.photoDeleted")),
            "freigegeben" => Ok(ctx.T("moments.ok.approved")),
            "ausgeblendet" => Ok(ctx.T("moments.ok.hidden")),
            "highlight" => Ok(ctx.T("moments.saved")),
            _ => "",
        };

    /// <summary>
    /// role status and role alert let assistive technology announce the message, and the text goes
    /// through M.H like the rest of the page.
    /// </summary>
    static string Ok(string text) => "<p class=\"mo-alert ok\" role=\"status\">" + M.H(text) + "</p>";
    static string Err(string text) => "<p class=\"mo-alert bad\" role=\"alert\">" + M.H(text) + "</p>";
}
