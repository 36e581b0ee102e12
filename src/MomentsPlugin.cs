/*
 * Wires the guest photo plugin into the host. Configure registers strings, data declarations,
 * settings and the public, admin, menu and ops parts, then the entrance block, two member hooks, a
 * load step and two recurring jobs. The entrance block renders one HTML fragment: a scoped
 * stylesheet, then either the login card or a welcome panel with an upload link and the newest
 * approved picture tiles. Which one it shows depends on whether a viewer is found and whether the
 * host is rendering an editor preview. Member erasure and the startup check both cut household
 * rows loose from member accounts through MomentsStore, and the export hook returns a member's
 * household data as JSON. Every handler builds its own MomentsStore from ctx.Data, so the plugin
 * keeps no state of its own between calls.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Moments;

/// <summary>
/// Guest photo area: registers the plugin's parts, the entrance block and the member data hooks.
/// </summary>
public sealed class MomentsPlugin : IPlugin
{
    /// <summary>The block that greets a guest and shows their photo wall.</summary>
    public const string AccessBlock = "moments_access";

    /// <summary>
    /// Called once by the host with a builder. Everything the plugin offers is registered here:
    /// strings, data declarations and settings first, then each part's own registrations, then the
    /// block, hooks, load step and jobs. Handlers registered here run later, each with a fresh
    /// IPluginContext.
    /// </summary>
    public void Configure(IPluginBuilder b)
    {
        // Registers the plugin's text keys on the builder; the block spec below refers to keys
        // such as moments.block.name by name.
        MomentsStrings.Register(b);
        // Declares the data the store reads and writes; every MomentsStore built later in this
        // class wraps ctx.Data and relies on these declarations.
        MomentsStore.Declare(b.Data);
        MomentsSettings.Declare(b.Settings);

        // Each part registers its own pages, admin screens, menu entries and operations on the
        // same builder. The block below links to /moments and /moments/hochladen, which are served
        // outside this class.
        MomentsPublic.Configure(b);
        MomentsAdmin.Configure(b);
        MomentsMenu.Configure(b);
        MomentsOps.Configure(b);

        // Block for an ordinary page: the entrance to the guest area.
        b.Block(new BlockSpec(AccessBlock, "moments.block.name", "moments.block.description")
        {
            Category = "design",
            IconSvg = "<rect x=\"3\" y=\"5\" width=\"18\" height=\"14\" rx=\"2\"/><circle cx=\"9\" cy=\"10\" r=\"2\"/><path d=\"M21 16l-5-5-8 8\"/>",
            // The block's own fields: heading and intro of the login card, and the number of preview pictures.
            Fields =
            [
                new("heading", "moments.block.heading", FieldKind.Text) { Placeholder = "Anmelden", Help = "moments.block.headingHelp" },
                new("intro", "moments.block.intro", FieldKind.TextArea) { Help = "moments.block.introHelp" },
                new("preview", "moments.block.preview", FieldKind.Select) { Default = "6", Options =
                [
                    new("6", "moments.block.preview6"),
                    new("12", "moments.block.preview12"),
                    new("0", "moments.block.preview0"),
                ] },
            ],
        }, AccessBlockAsync);

        // The host is about to erase a member: cut our links to them first, so those rows cannot point at anyone.
        b.On("host.member.erase", async (ctx, payload) =>
        {
            // The payload's "id" is the member being erased. IdOf returns 0 for a missing, null or
            // unreadable id, so such events fall through the guard below.
            var id = IdOf(payload);
            // Ids of zero or below are never looked up, so a malformed event changes no rows.
            if (id <= 0) return;
            // A new store over this event's data context; nothing is carried over from other
            // calls.
            var store = new MomentsStore(ctx.Data);
            // Every household linked to this member has both member_id set to 0 and account set to
            // empty. The startup check below clears only member_id. With several households linked
            // to one member, each gets its own update.
            foreach (var g in await store.GuestsWithMemberAsync(id))
                await store.Guests.UpdateAsync(g.Id, new Dictionary<string, object?> { ["member_id"] = 0, ["account"] = "" });
        });

        // At start, release household links whose account is gone or no longer matches.
        b.Lifecycle.OnLoad(ReleaseStaleAccountsAsync);

        // Housekeeping for video uploads.
        b.Job("video-pieces", JobSchedule.EveryInterval(TimeSpan.FromHours(1)), MomentsVideo.CleanupAsync);

        // Rescrub uploaded pictures.
        b.Job("strip-v2", JobSchedule.EveryInterval(TimeSpan.FromMinutes(10)), MomentsUpload.RescrubAsync);

        // One member's part of their data export.
        b.On("host.member.export", ExportAsync);
    }

    /// <summary>
    /// Reports whether the host is rendering an editor preview. It returns true only when the host
    /// says so; on a host without the flag it returns false, and the block then looks up a real
    /// viewer as usual.
    /// </summary>
    private static bool Preview(IPluginContext ctx)
    {
        // The JIT resolves IsEditorPreview when it compiles PreviewOf. On a host whose context
        // lacks that member, that throws MissingMethodException here at the call instead of
        // failing the whole block.
        try { return PreviewOf(ctx); }
        // A host that predates the preview flag cannot tell us anything: do not invent an obstacle.
        catch (MissingMethodException) { return false; }
    }

    // A separate method keeps the interface access from being resolved before the call – the host might not even have the flag yet.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool PreviewOf(IPluginContext ctx) => ctx.IsEditorPreview;

    /// <summary>A household's link to a member account is released when the account is gone, no account was recorded, or its email no longer matches.</summary>
    internal static async Task ReleaseStaleAccountsAsync(IPluginContext ctx)
    {
        // The whole pass sits in one try, so a storage or member lookup failure only writes a log
        // line and never stops the plugin from loading. Households already released before the
        // failure stay released.
        try
        {
            // The load step gets no cancellation token, so every call in this loop runs without
            // one.
            var store = new MomentsStore(ctx.Data);
            var released = 0;
            // Only households that still point at a member (MemberId above 0) are checked;
            // unlinked rows are never touched.
            foreach (var g in (await store.GuestsAsync()).Where(g => g.MemberId > 0))
            {
                // One member lookup per linked household, in sequence; a null result means the
                // host no longer has that account.
                var m = await ctx.Members.FindAsync(g.MemberId);
                // Three ways to release a link: the member is gone, the household never recorded
                // an account, or the member's email differs from the recorded account. The
                // comparison ignores case, so values that differ only in letter case still count
                // as a match and keep the link.
                if (m is null || g.Account.Length == 0 || !string.Equals(m.Email, g.Account, StringComparison.OrdinalIgnoreCase))
                {
                    // Only member_id is reset; the recorded account text stays on the row. That
                    // row's MemberId is then 0, so later passes skip it.
                    await store.Guests.UpdateAsync(g.Id, new Dictionary<string, object?> { ["member_id"] = 0 });
                    // Counts releases only for the single log line after the loop.
                    released++;
                }
            }
            // Logs only when something changed, choosing singular or plural by the count: 1 gives
            // "1 Haushalt hatte …", 3 gives "3 Haushalte hatten …".
            if (released > 0) ctx.Log($"{released}{(released == 1 ? " Haushalt hatte" : " Haushalte hatten")} eine Kontonummer, die nicht (mehr) zu ihm gehört – gelöst.");
        }
        catch (Exception ex) { ctx.Log("Kontenabgleich beim Start nicht möglich: " + ex.Message); }
    }

    /// <summary>
    /// Reads payload["id"] as a long. A null payload, a missing key, a node that is not a
    /// JsonValue, or a value TryGetValue cannot read as a long all give 0. For example, {"id":42}
    /// gives 42 and {"id":{}} gives 0. Both member hooks treat 0 as "no member".
    /// </summary>
    private static long IdOf(JsonNode? payload) =>
        payload?["id"] is JsonValue v && v.TryGetValue<long>(out var id) ? id : 0;

    /// <summary>
    /// Renders the entrance block as one HTML fragment. It builds the stylesheet first, then picks
    /// the login card or the welcome panel by whether a viewer was found. It closes the section
    /// opened at the end of the stylesheet and returns the result. The stylesheet travels with
    /// every render of the block, since the fragment is all the block contributes.
    /// </summary>
    private static async Task<PluginResult> AccessBlockAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Editor preview: no viewer lookup.
        var store = new MomentsStore(ctx.Data);
        // In a preview, v stays null without calling ViewerAsync, so the editor always sees the
        // login card whoever is signed in. Outside a preview, v is null when ViewerAsync finds no
        // viewer for this request.
        var v = Preview(ctx) ? null : await MomentsPublic.ViewerAsync(ctx, store, ct);

        // Styles scoped to the block.
        var sb = new StringBuilder("<style>")
            .Append(".mo{--mo-accent:var(--moments-accent,var(--accent,#8f6747));--mo-line:var(--line,rgba(0,0,0,.12));--mo-soft:var(--bg-alt,#f5efe7);--mo-muted:var(--muted,#6f6259);--mo-ink:var(--ink,#2b211b);--mo-card:var(--moments-card,var(--bg,#fff));--mo-on-accent:var(--moments-on-accent,var(--btn-text,#fff));--mo-gutter:var(--moments-gutter,24px)}\r\n")
            .Append(".mo .mo-kicker{font-size:12.5px;font-weight:600;letter-spacing:.16em;text-transform:uppercase;color:var(--mo-accent);margin:0 0 6px}\r\n")
            .Append(".mo .mo-kicker a{color:inherit;text-decoration:none}.mo .mo-kicker a:hover{text-decoration:underline}\r\n")
            .Append(".mo .mo-head{display:flex;justify-content:space-between;align-items:flex-end;gap:16px;margin-bottom:22px}\r\n")
            .Append(".mo .mo-head h1{margin:0;font-size:clamp(1.7rem,4vw,2.5rem);overflow-wrap:anywhere}\r\n")
            .Append(".mo .mo-me{display:inline-flex;align-items:center;gap:10px;color:inherit;font-size:14px;font-weight:600;text-decoration:none;padding:4px 14px 4px 4px;border:1px solid var(--mo-line);border-radius:999px;background:color-mix(in srgb,var(--mo-card) 60%,transparent);flex:none}\r\n")
            .Append(".mo .mo-avatar{width:36px;height:36px;border-radius:50%;background:var(--mo-accent);color:var(--mo-on-accent);display:inline-grid;place-items:center;font-size:13px;font-weight:700;letter-spacing:.04em;flex:none}\r\n")
            .Append(".mo .mo-avatar.small{width:30px;height:30px;font-size:11.5px}\r\n")
            .Append(".mo .mo-muted{color:var(--mo-muted)}.mo .small{font-size:13.5px}\r\n")
            .Append(".mo .mo-btn{display:inline-flex;align-items:center;justify-content:center;gap:8px;padding:11px 22px;border-radius:999px;border:1.5px solid var(--mo-accent);background:var(--mo-accent);color:var(--mo-on-accent);font:inherit;font-size:15px;font-weight:600;line-height:1.2;text-decoration:none;cursor:pointer;white-space:nowrap}\r\n")
            .Append(".mo .mo-btn:hover{filter:brightness(1.08)}\r\n")
            .Append(".mo .mo-btn.ghost{background:transparent;color:var(--mo-accent)}.mo .mo-btn.ghost:hover{background:color-mix(in srgb,var(--mo-accent) 9%,transparent);filter:none}\r\n")
            .Append(".mo .mo-btn.danger{border-color:#b3261e;background:#b3261e;color:#fff}.mo .mo-btn.ghost.danger{background:transparent;color:#b3261e}\r\n")
            .Append(".mo .mo-btn .ti{font-size:18px}\r\n")
            .Append(".mo .mo-alert{padding:12px 16px;border-radius:12px;background:var(--mo-soft);border:1px solid var(--mo-line);margin:0 0 18px}\r\n")
            .Append(".mo .mo-alert.ok{background:#e7f4ea;border-color:#b9dcc2;color:#1d5b2c}.mo .mo-alert.bad{background:#fbe9e7;border-color:#efc2bc;color:#8c1d18}\r\n")
            .Append(".mo .mo-alert a{color:inherit;font-weight:600}\r\n")

            .Append("\r\n/* sign-in: one card, one field */\r\n")
            .Append(".mo .mo-login{max-width:480px;margin:24px auto 40px;padding:34px 30px;border-radius:20px;background:var(--mo-card);border:1px solid var(--mo-line);box-shadow:0 18px 44px rgba(40,24,12,.10);text-align:center}\r\n")
            .Append(".mo .mo-login-title{margin:0 0 10px;font-size:clamp(1.8rem,5vw,2.4rem)}\r\n")
            .Append(".mo .mo-login-intro{color:var(--mo-muted);margin:0 0 22px}\r\n")
            .Append(".mo .mo-code{display:grid;gap:12px;text-align:left}\r\n")
            .Append(".mo .mo-code label{font-size:13px;font-weight:600;letter-spacing:.08em;text-transform:uppercase;color:var(--mo-muted)}\r\n")
            .Append(".mo .mo-code-input{font:inherit;font-size:1.6rem;letter-spacing:.22em;text-transform:uppercase;text-align:center;padding:14px 12px;border-radius:14px;border:1.5px solid var(--mo-line);background:var(--mo-card);width:100%;box-sizing:border-box;color:var(--mo-ink)}\r\n")
            .Append(".mo .mo-code-input:focus{outline:none;border-color:var(--mo-accent);box-shadow:0 0 0 4px color-mix(in srgb,var(--mo-accent) 18%,transparent)}\r\n")
            .Append(".mo .mo-code .mo-btn{padding:14px;font-size:16px}\r\n")
            .Append(".mo .mo-text-input{font:inherit;font-size:16px;padding:12px 14px;border-radius:12px;border:1.5px solid var(--mo-line);background:var(--mo-card);width:100%;box-sizing:border-box;color:var(--mo-ink)}\r\n")
            .Append(".mo .mo-text-input:focus{outline:none;border-color:var(--mo-accent);box-shadow:0 0 0 4px color-mix(in srgb,var(--mo-accent) 18%,transparent)}\r\n")
            .Append(".mo .mo-qr-hint{display:flex;gap:12px;align-items:flex-start;text-align:left;margin:18px 0 0;padding:14px 16px;border-radius:14px;background:var(--mo-soft);font-size:14.5px;line-height:1.45;color:var(--mo-ink)}\r\n")
            .Append(".mo .mo-qr-hint .ti{font-size:30px;color:var(--mo-accent);flex:none;line-height:1}\r\n")
            .Append(".mo .mo-alt{margin-top:18px;text-align:left}.mo .mo-alt summary{cursor:pointer;color:var(--mo-accent);font-weight:600;text-align:center;padding:6px 0}\r\n")
            .Append(".mo .mo-alt .mo-code{margin-top:10px}\r\n")

            .Append("\r\n/* welcome */\r\n")
            .Append(".mo .mo-welcome{display:flex;justify-content:space-between;align-items:center;gap:20px;padding:22px 26px;border-radius:18px;background:var(--mo-soft);margin-bottom:26px}\r\n")
            .Append(".mo .mo-welcome h2{margin:0 0 6px;font-size:1.45rem}.mo .mo-welcome p{margin:0}\r\n")
            .Append(".mo .mo-table{margin-top:10px!important;color:var(--mo-accent)}\r\n")
            .Append(".mo .mo-welcome-actions{display:flex;gap:10px;flex-wrap:wrap;flex:none}.mo .mo-welcome-actions.left{margin-bottom:20px}\r\n")

            .Append("\r\n/* highlights: a row that scrolls sideways */\r\n")
            .Append(".mo .mo-highlights{margin-bottom:26px}.mo .mo-highlights h2{font-size:1.15rem;margin:0 0 12px;display:flex;align-items:center;gap:8px}\r\n")
            .Append(".mo .mo-strip{display:grid;grid-auto-flow:column;grid-auto-columns:minmax(200px,240px);gap:12px;overflow-x:auto;scroll-snap-type:x mandatory;padding-bottom:6px}\r\n")
            .Append(".mo .mo-strip .mo-tile{aspect-ratio:4/5;scroll-snap-align:start;border-radius:14px}\r\n")

            .Append("\r\n/* the start page with albums: big cards in the hosts' order, then people and keywords */\r\n")
            .Append(".mo .mo-section{margin:0 0 28px}.mo .mo-section > h2{font-size:1.15rem;margin:0 0 12px}\r\n")
            .Append(".mo .mo-albums{display:grid;grid-template-columns:repeat(auto-fill,minmax(230px,1fr));gap:16px}\r\n")
            .Append(".mo .mo-album{display:block;border-radius:16px;overflow:hidden;background:var(--mo-card);border:1px solid var(--mo-line);color:inherit;text-decoration:none;box-shadow:0 6px 18px rgba(40,24,12,.06);transition:transform .2s,box-shadow .2s}\r\n")
            .Append(".mo .mo-album:hover{transform:translateY(-2px);box-shadow:0 12px 26px rgba(40,24,12,.12)}\r\n")
            .Append(".mo .mo-album-cover{display:grid;place-items:center;aspect-ratio:4/3;background:var(--mo-soft);overflow:hidden}\r\n")
            .Append(".mo .mo-album-cover img{width:100%;height:100%;object-fit:cover;display:block}.mo .mo-album-cover .ti{font-size:44px;color:var(--mo-accent);opacity:.6}\r\n")
            .Append(".mo .mo-album-text{display:grid;gap:2px;padding:12px 16px 14px}.mo .mo-album-text strong{font-size:1.08rem}.mo .mo-album-text small{color:var(--mo-muted);font-size:13px}\r\n")
            .Append(".mo .mo-chiprow{display:flex;flex-wrap:wrap;gap:8px;margin:0}\r\n")

            .Append("\r\n/* the stream: what is loaded while scrolling */\r\n")
            .Append(".mo .mo-more{display:flex;justify-content:center;align-items:center;gap:10px;padding:26px 0;color:var(--mo-muted);font-size:14px}\r\n")
            .Append(".mo .mo-more.mo-more-error{color:#8c1d18}\r\n")
            .Append(".mo .mo-more-retry{font:inherit;font-size:14px;font-weight:600;line-height:1.35;color:inherit;background:transparent;border:1.5px solid currentColor;border-radius:999px;padding:10px 18px;cursor:pointer;text-align:center;max-width:100%}\r\n")
            .Append(".mo .mo-spin{width:18px;height:18px;border-radius:50%;border:2.5px solid var(--mo-line);border-top-color:var(--mo-accent);animation:mo-spin .8s linear infinite}\r\n")
            .Append("@keyframes mo-spin{to{transform:rotate(360deg)}}\r\n")

            .Append("\r\n/* the bar and the chips */\r\n")
            .Append(".mo .mo-bar{display:flex;justify-content:space-between;align-items:center;gap:12px;margin-bottom:12px;flex-wrap:wrap}\r\n")
            .Append(".mo .mo-seg{display:inline-flex;border:1px solid var(--mo-line);border-radius:999px;padding:3px;background:var(--mo-card)}\r\n")
            .Append(".mo .mo-seg a{padding:7px 14px;border-radius:999px;color:inherit;text-decoration:none;font-size:14px;font-weight:600}\r\n")
            .Append(".mo .mo-seg a.on{background:var(--mo-accent);color:var(--mo-on-accent)}\r\n")
            .Append(".mo .mo-count{color:var(--mo-muted);font-size:14px}\r\n")
            .Append(".mo .mo-filters,.mo .mo-active,.mo .mo-chiprow{display:flex;flex-wrap:wrap;gap:8px;margin-bottom:12px}\r\n")
            .Append(".mo .mo-filters{margin-bottom:20px}\r\n")
            .Append(".mo .mo-chip{display:inline-flex;align-items:center;gap:6px;padding:6px 13px;border-radius:999px;border:1px solid var(--mo-line);background:var(--mo-card);color:inherit;text-decoration:none;font-size:14px;line-height:1.3;white-space:nowrap}\r\n")
            .Append(".mo .mo-chip small{color:var(--mo-muted);font-size:12px}\r\n")
            .Append(".mo .mo-chip.person{border-color:color-mix(in srgb,var(--mo-accent) 35%,transparent);background:color-mix(in srgb,var(--mo-accent) 7%,var(--mo-card))}\r\n")
            .Append(".mo .mo-chip.on{background:var(--mo-accent);border-color:var(--mo-accent);color:var(--mo-on-accent)}.mo .mo-chip.on small{color:var(--mo-on-accent)}\r\n")
            .Append(".mo .mo-chip a{color:inherit;text-decoration:none;display:inline-flex;align-items:center;gap:6px}\r\n")
            .Append(".mo .mo-chip form{display:inline-flex;margin:0}.mo .mo-chip button{display:inline-grid;place-items:center;min-width:32px;min-height:32px;margin:-7px -11px -7px -6px;border:0;border-radius:50%;background:none;padding:0;cursor:pointer;color:var(--mo-muted);font-size:15px;line-height:1}\r\n")

            .Append("\r\n/* the grid: square tiles, an hour heading across the row */\r\n")
            .Append(".mo .mo-grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(160px,1fr));gap:8px}\r\n")
            .Append(".mo .mo-hour{grid-column:1/-1;margin:14px 0 2px;font-size:.95rem;font-weight:600;letter-spacing:.12em;text-transform:uppercase;color:var(--mo-accent)}\r\n")
            .Append(".mo .mo-hour:first-child{margin-top:0}\r\n")
            .Append(".mo .mo-tile{position:relative;display:block;aspect-ratio:1;border-radius:10px;overflow:hidden;background:var(--mo-soft)}\r\n")
            .Append(".mo .mo-tile img{width:100%;height:100%;object-fit:cover;display:block;transition:transform .35s}\r\n")
            .Append(".mo .mo-tile:hover img{transform:scale(1.04)}\r\n")
            .Append(".mo .mo-tile-meta{position:absolute;left:0;right:0;bottom:0;display:flex;gap:10px;padding:18px 8px 6px;background:linear-gradient(transparent,rgba(0,0,0,.55));color:#fff;font-size:12.5px;font-weight:600}\r\n")
            .Append(".mo .mo-tile-meta span{display:inline-flex;align-items:center;gap:3px}\r\n")
            .Append(".mo .mo-tile-play{position:absolute;right:6px;top:6px;display:inline-flex;align-items:center;gap:4px;padding:3px 8px;border-radius:999px;background:rgba(0,0,0,.62);color:#fff;font-size:12px;font-weight:600;font-variant-numeric:tabular-nums}\r\n")
            .Append(".mo .mo-tile-badge{position:absolute;left:6px;top:6px;padding:3px 8px;border-radius:999px;background:rgba(255,255,255,.92);color:var(--mo-ink);font-size:11.5px;font-weight:600}\r\n")
            .Append(".mo .mo-empty{display:grid;justify-items:center;gap:10px;padding:50px 20px;border:2px dashed var(--mo-line);border-radius:18px;text-align:center;color:var(--mo-muted)}\r\n")
            .Append(".mo .mo-empty > .ti{font-size:42px;color:var(--mo-accent)}.mo .mo-empty p{margin:0}\r\n")
            .Append(".mo .mo-pager{display:flex;justify-content:center;align-items:center;gap:16px;margin-top:26px}\r\n")

            .Append("\r\n/* one photo */\r\n")
            .Append(".mo .mo-back{display:flex;justify-content:space-between;align-items:center;margin:0 0 12px}\r\n")
            .Append(".mo .mo-back a{color:var(--mo-accent);text-decoration:none;font-weight:600;display:inline-flex;align-items:center;gap:4px}\r\n")
            .Append(".mo .mo-pos{color:var(--mo-muted);font-size:14px}\r\n")
            .Append(".mo .mo-stage{position:relative;margin:0 0 22px;background:#16120f;border-radius:16px;display:grid;grid-template-columns:minmax(0,1fr);place-items:center;min-height:240px;overflow:hidden;touch-action:pan-y}\r\n")
            .Append(".mo .mo-stage video{display:block;min-width:0;max-width:100%;max-height:78vh;width:auto;height:auto;background:#000}\r\n")
            .Append(".mo .mo-stage img{display:block;min-width:0;max-width:100%;max-height:78vh;width:auto;height:auto;object-fit:contain}\r\n")
            .Append(".mo .mo-nav{position:absolute;top:50%;transform:translateY(-50%);width:46px;height:46px;border-radius:50%;background:rgba(255,255,255,.88);color:#222;display:grid;place-items:center;text-decoration:none;font-size:24px;box-shadow:0 4px 14px rgba(0,0,0,.25)}\r\n")
            .Append(".mo .mo-nav.prev{left:12px}.mo .mo-nav.next{right:12px}\r\n")
            .Append(".mo .mo-detail{display:grid;grid-template-columns:minmax(0,1.1fr) minmax(0,1fr);gap:28px;align-items:start}\r\n")
            .Append(".mo .mo-by{display:flex;gap:12px;align-items:center;margin-bottom:12px}.mo .mo-by small{display:block;color:var(--mo-muted)}\r\n")
            .Append(".mo .mo-caption{font-size:1.12rem;margin:0 0 14px}\r\n")
            .Append(".mo .mo-in-album{margin:-4px 0 12px;color:var(--mo-muted);font-size:14px;display:flex;align-items:center;gap:6px}.mo .mo-in-album a{color:var(--mo-accent);font-weight:600;text-decoration:none}\r\n")
            .Append(".mo .mo-actions{display:flex;flex-wrap:wrap;gap:10px;align-items:center;margin-bottom:14px}\r\n")
            .Append(".mo .mo-inline{display:inline;margin:0}\r\n")
            .Append(".mo .mo-heart{display:inline-flex;align-items:center;gap:8px;padding:10px 20px;border-radius:999px;border:1.5px solid var(--mo-line);background:var(--mo-card);font:inherit;font-weight:600;font-size:15px;cursor:pointer;color:inherit}\r\n")
            .Append(".mo .mo-heart .ti{font-size:20px;color:#c2185b}.mo .mo-heart.on{border-color:#f3b6cb;background:color-mix(in srgb,#c2185b 8%,var(--mo-card))}\r\n")
            .Append(".mo .mo-confirm{position:relative}.mo .mo-confirm summary{list-style:none}.mo .mo-confirm summary::-webkit-details-marker{display:none}\r\n")
            .Append(".mo .mo-confirm[open] form{position:absolute;z-index:5;top:calc(100% + 6px);left:0;min-width:240px;padding:14px;border-radius:14px;background:var(--mo-card);border:1px solid var(--mo-line);box-shadow:0 12px 30px rgba(0,0,0,.15)}\r\n")
            .Append(".mo .mo-confirm form p{margin:0 0 10px}\r\n")
            .Append(".mo .mo-edit{margin-bottom:14px}.mo .mo-edit summary{cursor:pointer;color:var(--mo-accent);font-weight:600}\r\n")
            .Append("/* a field and its button: side by side while both fit; on a phone the field on a line of its own and the button full width under it */\r\n")
            .Append(".mo .mo-row{display:flex;flex-wrap:wrap;gap:8px;margin-top:10px}\r\n")
            .Append(".mo .mo-row input,.mo .mo-comment-form textarea{min-width:0;font:inherit;font-size:16px;padding:10px 14px;border-radius:12px;border:1.5px solid var(--mo-line);background:var(--mo-card);color:var(--mo-ink);box-sizing:border-box}\r\n")
            .Append(".mo .mo-row input:focus,.mo .mo-comment-form textarea:focus{outline:none;border-color:var(--mo-accent)}\r\n")
            .Append(".mo .mo-row input{flex:1 1 200px}.mo .mo-row .mo-btn{flex:0 0 auto}\r\n")
            .Append(".mo .mo-tags h2,.mo .mo-comments h2{font-size:1.1rem;margin:6px 0 12px}\r\n")
            .Append(".mo .mo-commentlist{list-style:none;margin:0 0 14px;padding:0;display:grid;gap:14px}\r\n")
            .Append(".mo .mo-commentlist li{display:grid;grid-template-columns:auto 1fr auto;gap:10px;align-items:start}\r\n")
            .Append(".mo .mo-commentlist li.waiting{opacity:.65}\r\n")
            .Append(".mo .mo-commentlist p{margin:0;overflow-wrap:anywhere}.mo .mo-comment-head small{color:var(--mo-muted)}\r\n")
            .Append(".mo .mo-x{display:inline-grid;place-items:center;min-width:32px;min-height:32px;margin:-4px -6px 0 0;border:0;border-radius:50%;background:none;color:var(--mo-muted);cursor:pointer;font-size:17px;padding:0}\r\n")
            .Append(".mo .mo-comment-form{display:grid;gap:8px;justify-items:end}.mo .mo-comment-form textarea{width:100%;resize:vertical}\r\n")
            .Append(".mo .mo-photo-page .mo-alert.ok{position:fixed;left:50%;bottom:22px;transform:translateX(-50%);z-index:60;box-shadow:0 10px 30px rgba(0,0,0,.18);animation:mo-toast 3.4s forwards;pointer-events:none;white-space:nowrap}\r\n")
            .Append("@keyframes mo-toast{0%{opacity:0;transform:translate(-50%,10px)}8%{opacity:1;transform:translate(-50%,0)}80%{opacity:1}100%{opacity:0;visibility:hidden}}\r\n")

            .Append("\r\n/* upload */\r\n")
            .Append(".mo .mo-card{padding:22px;border-radius:18px;background:var(--mo-card);border:1px solid var(--mo-line)}\r\n")
            .Append(".mo .mo-upload form{display:grid;gap:14px}\r\n")
            .Append(".mo .mo-album-pick{display:grid;gap:6px;font-size:14.5px;font-weight:600;color:var(--mo-ink)}\r\n")
            .Append(".mo .mo-album-pick select{font:inherit;font-size:16px;letter-spacing:0;text-transform:none;font-weight:400;color:var(--mo-ink);padding:11px 14px;border-radius:12px;border:1.5px solid var(--mo-line);background:var(--mo-card)}\r\n")
            .Append(".mo .mo-drop{position:relative;display:grid;justify-items:center;gap:8px;padding:38px 16px;border:2px dashed color-mix(in srgb,var(--mo-accent) 45%,transparent);border-radius:18px;background:color-mix(in srgb,var(--mo-accent) 6%,var(--mo-card));cursor:pointer;text-align:center}\r\n")
            .Append(".mo .mo-drop:hover{background:color-mix(in srgb,var(--mo-accent) 11%,var(--mo-card))}\r\n")
            .Append(".mo .mo-drop input{position:absolute;inset:0;opacity:0;cursor:pointer;width:100%;height:100%}\r\n")
            .Append(".mo .mo-big{display:inline-flex;align-items:center;gap:10px;padding:15px 28px;border-radius:999px;background:var(--mo-accent);color:var(--mo-on-accent);font-weight:700;font-size:1.12rem}\r\n")
            .Append(".mo .mo-big .ti{font-size:26px}.mo .mo-drop small{color:var(--mo-muted)}\r\n")
            .Append(".mo .mo-up-tiles{display:grid;grid-template-columns:repeat(auto-fill,minmax(90px,1fr));gap:8px}.mo .mo-up-tiles:empty{display:none}\r\n")
            .Append(".mo .mo-up-tile{position:relative;aspect-ratio:1;border-radius:12px;overflow:hidden;background:var(--mo-soft)}\r\n")
            .Append(".mo .mo-up-tile img{width:100%;height:100%;object-fit:cover;opacity:.55;transition:opacity .3s}.mo .mo-up-tile.ok img{opacity:1}\r\n")
            .Append(".mo .mo-up-tile.ok::after{content:\"✓\";position:absolute;right:6px;top:6px;width:24px;height:24px;border-radius:50%;background:#1e8e3e;color:#fff;display:grid;place-items:center;font-weight:700;font-size:14px}\r\n")
            .Append(".mo .mo-up-tile.bad{outline:3px solid #c62828}\r\n")
            .Append(".mo .mo-up-bar{position:absolute;left:8px;right:8px;bottom:8px;height:6px;border-radius:9px;background:rgba(255,255,255,.8);overflow:hidden}\r\n")
            .Append(".mo .mo-up-bar b{display:block;height:100%;width:0;background:var(--mo-accent);transition:width .2s}.mo .mo-up-tile.ok .mo-up-bar{display:none}\r\n")
            .Append(".mo .mo-up-err{position:absolute;inset:auto 0 0 0;background:rgba(198,40,40,.92);color:#fff;font-size:11px;padding:4px 6px;line-height:1.2}\r\n")
            .Append(".mo .mo-up-status{margin:0;font-weight:600}.mo .mo-up-status:empty{display:none}\r\n")
            .Append(".mo .mo-up-errs{margin:0;padding:0 0 0 18px;color:#8c1d18;font-size:14px;overflow-wrap:anywhere}.mo .mo-up-errs:empty{display:none}\r\n")
            .Append(".mo .mo-up-done{margin:14px 0 0}\r\n")

            .Append("\r\n/* a block on an ordinary page (the guest area's entrance) */\r\n")
            .Append(".mo-block .mo-welcome{margin-bottom:18px}\r\n")
            .Append(".mo-block .mo-preview{display:grid;grid-template-columns:repeat(6,1fr);gap:6px}\r\n")
            .Append(".mo-block .mo-preview .mo-tile{border-radius:8px}\r\n")

            .Append("\r\n@media (max-width:760px){\r\n")
            .Append("  /* minmax(0,…): a plain 1fr column grows to its widest content (a field and a button side by side) and ran past a narrow phone */\r\n")
            .Append("  .mo .mo-detail{grid-template-columns:minmax(0,1fr);gap:10px}.mo .mo-detail > *{min-width:0}\r\n")
            .Append("  .mo .mo-welcome{flex-direction:column;align-items:stretch;padding:18px}\r\n")
            .Append("  .mo .mo-welcome-actions .mo-btn{flex:1}\r\n")
            .Append("  .mo-block .mo-preview{grid-template-columns:repeat(3,1fr)}\r\n")
            .Append("}\r\n")
            .Append("@media (max-width:440px){\r\n")
            .Append("  /* the three sort buttons fill a phone's width; the count would wrap into a line of its own */\r\n")
            .Append("  .mo .mo-count{display:none}\r\n")
            .Append("  /* a long label (\"Fertig – meine Fotos ansehen\" in a narrow column) wraps instead of running out of the page */\r\n")
            .Append("  .mo .mo-btn{white-space:normal;max-width:100%;text-align:center}\r\n")
            .Append("}\r\n")
            .Append("@media (max-width:600px){\r\n")
            .Append("  .section.mo{padding-top:22px;padding-bottom:36px;overflow-x:clip}\r\n")
            .Append("  .mo .mo-strip{grid-auto-columns:42vw;gap:8px}\r\n")
            .Append("  .mo .mo-albums{grid-template-columns:repeat(2,minmax(0,1fr));gap:10px}\r\n")
            .Append("  .mo .mo-album{border-radius:12px}.mo .mo-album-text{padding:9px 11px 11px}.mo .mo-album-text strong{font-size:.98rem}\r\n")
            .Append("  .mo .mo-chiprow{flex-wrap:nowrap;overflow-x:auto;margin:0 calc(-1 * var(--mo-gutter));padding:0 var(--mo-gutter) 4px;scrollbar-width:none}\r\n")
            .Append("  .mo .mo-head{align-items:center}\r\n")
            .Append("  .mo .mo-me{padding:3px}.mo .mo-me-name{display:none}\r\n")
            .Append("  .mo .mo-grid{grid-template-columns:repeat(3,1fr);gap:3px;margin:0 calc(-1 * var(--mo-gutter))}\r\n")
            .Append("  .mo .mo-grid .mo-tile{border-radius:2px}\r\n")
            .Append("  .mo .mo-hour{padding:0 var(--mo-gutter);font-size:.8rem}\r\n")
            .Append("  .mo .mo-tile-meta{font-size:11px;gap:6px;padding:14px 5px 4px}\r\n")
            .Append("  .mo .mo-filters{flex-wrap:nowrap;overflow-x:auto;margin:0 calc(-1 * var(--mo-gutter)) 16px;padding:0 var(--mo-gutter) 4px;scrollbar-width:none}\r\n")
            .Append("  .mo .mo-filters::-webkit-scrollbar{display:none}\r\n")
            .Append("  .mo .mo-bar{flex-wrap:nowrap}\r\n")
            .Append("  .mo .mo-seg{min-width:0}\r\n")
            .Append("  .mo .mo-seg a{padding:7px 11px;font-size:13px;white-space:nowrap}\r\n")
            .Append("  .mo .mo-count{white-space:nowrap;font-size:13px}\r\n")
            .Append("  .mo .mo-stage{margin:0 calc(-1 * var(--mo-gutter)) 16px;border-radius:0}\r\n")
            .Append("  .mo .mo-stage img{max-height:72vh}\r\n")
            .Append("  .mo .mo-nav{width:38px;height:38px;font-size:20px;background:rgba(255,255,255,.7)}\r\n")
            .Append("  .mo .mo-nav.prev{left:6px}.mo .mo-nav.next{right:6px}\r\n")
            .Append("  .mo .mo-login{padding:26px 18px;margin-top:8px}\r\n")
            .Append("  .mo .mo-card{padding:16px}\r\n")
            .Append("  /* the delete question opens under its button instead of floating over the photo's edge */\r\n")
            .Append("  .mo .mo-confirm[open] form{position:static;margin-top:8px;min-width:0}\r\n")
            .Append("  .mo .mo-row input{flex-basis:100%}.mo .mo-row .mo-btn{flex:1 0 100%}\r\n")
            .Append("  .mo .mo-photo-page .mo-alert.ok{white-space:normal;width:calc(100% - 32px);text-align:center}\r\n")
            .Append("}\r\n")
            .Append("@media (max-width:360px){\r\n")
            .Append("  /* 320 px: the three sort buttons share the line by their words' length, a little tighter */\r\n")
            .Append("  .mo .mo-seg{display:flex;flex:1 1 auto}\r\n")
            .Append("  .mo .mo-seg a{flex:1 1 auto;min-width:0;padding:7px 6px;font-size:12.5px;text-align:center;overflow:hidden;text-overflow:ellipsis}\r\n")
            .Append("}")
            .Append("</style>")
            .Append("<section class=\"section mo mo-block\"><div class=\"container\">");

        // Nobody signed in, or an editor preview: the login card.
        if (v is null)
        {
            // Heading and intro come from the block's fields, with an empty string when the block
            // or field is absent. The last argument is true only outside a preview, with a member
            // signed in to the host, and when ViewerAsync returned no viewer. Preview is read
            // again here because the earlier answer was not stored.
            sb.Append(MomentsPublic.LoginCard(ctx, null, "", ctx.Block?.Get("heading") ?? "", ctx.Block?.Get("intro") ?? "", !Preview(ctx) && ctx.Member is not null));
        }
        else
        {
            // A viewer without a household, such as one with v.Guest null, is greeted with the
            // hosts' name from the settings instead of a guest name.
            var name = v.Guest?.Name ?? MomentsSettings.Hosts(ctx);
            // Admin viewers always get the upload button; everyone else gets it only while the
            // guestUpload setting is on.
            var guestUpload = v.Admin || ctx.Settings.GetBool("guestUpload");
            sb.Append("<div class=\"mo-welcome\"><div><h2>")
              .Append(ctx.T("moments.hello", M.H(name)))
              .Append("</h2><p>")
              .Append(M.Text(ctx.Settings.Get("welcome")))
              .Append("</p></div><div class=\"mo-welcome-actions\">")
              .Append("<a class=\"mo-btn\" href=\"").Append("/moments").Append("\"><i class=\"ti ti-photo\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.toPhotos")).Append("</a>");
            // The upload link is appended inside the same actions div as the photos link, so both
            // buttons share the row that the narrow-screen rule stretches to full width.
            if (guestUpload)
                sb.Append("<a class=\"mo-btn ghost\" href=\"").Append("/moments").Append("/hochladen\"><i class=\"ti ti-camera-plus\" aria-hidden=\"true\"></i> ").Append(ctx.T("moments.upload")).Append("</a>");
            // Closes the actions div and the welcome div opened above; the preview grid and host
            // note follow as siblings inside the container.
            sb.Append("</div></div>");

            // A few pictures while the guest is still on the entrance page (0 switches the preview off).
            var count = int.TryParse(ctx.Block?.Get("preview"), out var previewCount) ? Math.Clamp(previewCount, 0, 24) : 6;
            // The block's "preview" field picks how many tiles to show, clamped to 0..24. For
            // example, "12" gives 12, "50" gives 24 and "-3" gives 0. A missing or non-numeric
            // value such as "" falls back to 6. With 0 no snapshot is loaded at all.
            if (count > 0)
            {
                // Approved pictures, newest approval first.
                var approved = (await MomentsPublic.SnapshotAsync(store, ct)).Approved;
                // A picture never approved sorts by its creation time instead. Equal times fall
                // back to the higher id first. Example: two pictures approved at the same moment
                // with ids 8 and 5 show as 8 then 5, and Take cuts the list at count.
                var show = approved.OrderByDescending(p => p.ApprovedAt ?? p.Created).ThenByDescending(p => p.Id).Take(count).ToList();
                // The preview grid is emitted only when at least one approved picture exists, so
                // an empty event shows no empty box. Each tile is rendered by MomentsPublic.Tile
                // with the "?sort=neu" query. The grid is six columns wide, three below 760px.
                if (show.Count > 0) sb.Append("<div class=\"mo-preview\">").Append(string.Concat(show.Select(p => MomentsPublic.Tile(ctx, p, "?sort=neu", null, null)))).Append("</div>");
            }

            // A viewer without a household: a note for them.
            if (v.Guest is null)
                sb.Append("<p class=\"mo-muted small\">").Append(ctx.T("moments.block.hostNote")).Append("</p>");
        }

        // Closes the container and section opened after the stylesheet; this is the only return,
        // so both branches end with balanced markup.
        return PluginResult.Fragment(sb.Append("</div></section>").ToString());
    }

    /// <summary>Every piece of guest data for one member: the matching household's photos, comments, hearts and keyword marks.</summary>
    private static async Task<JsonNode?> ExportAsync(IPluginContext ctx, JsonNode? payload, CancellationToken ct)
    {
        // Export requests carry the member id the same way erase events do; a missing or
        // unreadable id returns null at once.
        var id = IdOf(payload);
        // Null tells the host this plugin has no entry for the request; no JSON object is
        // produced.
        if (id <= 0) return null;
        var store = new MomentsStore(ctx.Data);
        // The member's email is needed to find the household, so an unknown member also ends in
        // null.
        var member = await ctx.Members.FindAsync(id, ct);
        // The household is matched by both the member id and the member's email, in whatever way
        // GuestOfMemberAsync combines them.
        var g = member is null ? null : await store.GuestOfMemberAsync(id, member.Email, ct);
        if (g is null) return null; // this plugin has no part in that member
        // Each photo is exported with its file name, caption, taken value and status. Created is
        // written in the round-trip "o" format, or null when the photo has no creation time.
        var photos = new JsonArray();
        // Only photos belonging to this household's guest id are listed, in the order
        // PhotosOfGuestAsync returns them.
        foreach (var p in await store.PhotosOfGuestAsync(g.Id, ct))
            photos.Add(new JsonObject { ["file"] = p.FileName, ["caption"] = p.Caption, ["taken"] = p.Taken, ["status"] = p.Status, ["at"] = p.Created?.ToString("o") });
        // Comments by this household, oldest first, each with the photo id it belongs to and its
        // text and time.
        var comments = new JsonArray();
        // The query filters on guest_id equal to the household's id and sorts by created
        // ascending, so the export reads in the order the comments were written.
        foreach (var d in await store.Comments.QueryAsync(DataQuery.Everything.Eq("guest_id", g.Id).OrderBy("created", descending: false), ct))
            comments.Add(new JsonObject { ["photo"] = d.Int("photo_id"), ["text"] = d.Text("text"), ["at"] = d.Timestamp("created")?.ToString("o") });
        // Hearts are exported as a flat array of photo ids, one entry per heart row of this
        // household, with no time or other fields.
        var hearts = new JsonArray(
            (await store.Hearts.QueryAsync(DataQuery.Everything.Eq("guest_id", g.Id), ct)).Select(r => (JsonNode?)r.Int("photo_id")).ToArray());
        // Keywords the guest set, by name – tag ids mean nothing elsewhere.
        var tags = (await store.TagsAsync(ct)).ToDictionary(t => t.Id, t => t.Name);
        // Keyword marks are the photo_tags rows whose "by" column holds this household's id. Each
        // becomes a photo id and tag name, looked up in the dictionary built just above. A tag id
        // missing from that dictionary exports as an empty name instead of failing the export.
        var marks = new JsonArray((await store.PhotoTags.QueryAsync(
            DataQuery.Everything.Eq("by", g.Id), ct))
            .Select(r => (JsonNode?)new JsonObject { ["photo"] = r.Int("photo_id"), ["tag"] = tags.TryGetValue(r.Int("tag_id"), out var n) ? n : "" }).ToArray());
        // The result wraps everything under "plugin": "moments" and a "data" object. The guest
        // entry holds name, people, table and lastSeen, with lastSeen in the round-trip format or
        // null when never seen.
        return new JsonObject
        {
            ["plugin"] = "moments",
            ["data"] = new JsonObject
            {
                ["guest"] = new JsonObject { ["name"] = g.Name, ["people"] = g.People, ["table"] = g.Table, ["lastSeen"] = g.LastSeen?.ToString("o") },
                ["photos"] = photos, ["comments"] = comments, ["hearts"] = hearts, ["marks"] = marks,
            },
        };
    }
}
