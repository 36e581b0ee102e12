/*
 * Serves one admin page that both shows and edits a single guest household. It handles an id of
 * "new" or an existing guest loaded from MomentsStore. POST requests are routed by Action: "save"
 * validates name, code, login and password, writes the row, then applies login, password and code
 * in a second update. "newcode" replaces the code, while "delete" and "deleteall" remove the
 * guest. Every successful action redirects with a message. GET requests, and POSTs that match no
 * branch, fall through to build the form, an access card, a photo preview and removal buttons.
 */
namespace NorreRo.Plugin.Moments;

/// <summary>Verwaltung: Gäste anlegen, Code ändern, löschen.</summary>
public static partial class MomentsAdmin
{
    public static async Task<PluginResult> GuestAsync(IPluginContext ctx, CancellationToken ct)
    {
        var moments = new MomentsStore(ctx.Data);
        var mode = MomentsSettings.Mode(ctx);
        // An id of "new" means no guest is loaded and g stays null; any other id that finds no
        // guest returns NotFound before any action runs.
        var isNew = ctx.Request.R("id") == "new";
        var g = isNew ? null : await moments.GuestAsync(Id(ctx), ct);
        if (!isNew && g == null) return PluginResult.NotFound();

        if (ctx.Request.IsPost)
        {
            // Validation failures redirect here with the error flag true, so the admin lands back
            // on the same form.
            var back = "/admin/p/moments/guests/" + (isNew ? "new" : M.N(g!.Id));
            switch (ctx.Request.Action)
            {
                case "save":
                {
                    var name = M.Name(ctx.Request.F("name"), 120);
                    if (name.Length == 0) return PluginResult.Redirect(back, ctx.T("moments.err.name"), true);

                    var all = await moments.GuestsAsync(ct);
                    var typed = ctx.Request.F("code");
                    var code = Codes.Normalize(typed);
                    // A blank code field never counts as a change, so the current code is kept. A
                    // typed code that normalizes to the guest's current code also counts as
                    // unchanged and skips the format and uniqueness checks.
                    var codeChanged = typed.Trim().Length > 0 && code != (g?.Code ?? "");
                    if (codeChanged)
                    {
                        var bad = Codes.Problem(ctx, typed);
                        if (bad != null) return PluginResult.Redirect(back, bad, true);
                        // The x.Id != g?.Id test lets a guest keep its own code; for a new guest g
                        // is null, so any existing guest with that code blocks it.
                        if (all.Any(x => x.Code == code && x.Id != g?.Id))
                            return PluginResult.Redirect(back, ctx.T("moments.guest.codeTaken"), true);
                    }

                    string? login;
                    // A null from CleanLogin rejects the input, while an empty string means the
                    // guest has no login.
                    if ((login = Passwords.CleanLogin(ctx.Request.F("login"))) == null)
                        return PluginResult.Redirect(back, ctx.T("moments.guest.loginRules"), true);

                    if (login.Length > 0)
                    {
                        if (all.Any(x => x.Login == login && x.Id != g?.Id))
                            return PluginResult.Redirect(back, ctx.T("moments.guest.loginTaken"), true);
                    }

                    var typedPassword = ctx.Request.F("password");
                    // An empty password means keep the current one; a typed one must be 6 to 128
                    // characters, so 5 characters is rejected.
                    if (typedPassword.Length > 0 && (typedPassword.Length < 6 || typedPassword.Length > 128))
                        return PluginResult.Redirect(back, ctx.T("moments.guest.passwordShort", M.N(6)), true);
                    // A login needs a password, either typed now or already stored as a hash.
                    if (login.Length > 0 && typedPassword.Length == 0 && (g?.PasswordHash ?? "").Length == 0)
                        return PluginResult.Redirect(back, ctx.T("moments.guest.passwordNeeded"), true);

                    var pf = ctx.Request.F("people");
                    // When the people field is empty, the household name is used as its only
                    // person.
                    var people = pf != null && pf.Length > 0 ? pf : name;

                    // Passing Id 0 creates a new guest, and the returned id is used for everything
                    // after. New guests are always saved active; existing ones are active only
                    // when the checkbox posts "true", "on" or "1".
                    var id = await moments.SaveGuestAsync(g?.Id ?? 0, name,
                        M.Clip(string.Join(", ", MomentsStore.SplitPeople(people)), 400),
                        M.Line(ctx.Request.F("table"), 60), M.Clip(ctx.Request.F("note"), 2000),
                        isNew || ctx.Request.F("active") is "true" or "on" or "1",
                        MomentsSettings.CodeFormat(ctx), ct);

                    var deactivated = !isNew && ctx.Request.F("active") is not ("true" or "on" or "1");
                    // signOut decides whether the guest's linked member account is dropped after
                    // saving. It needs a MemberId above 0 plus one of four triggers: a changed
                    // code, deactivation, a new password replacing an existing hash, or a cleared
                    // login on a guest with a password while mode is "password".
                    var signOut = !isNew && g!.MemberId > 0 &&
                                  (codeChanged || deactivated ||
                                   (typedPassword.Length > 0 && g.PasswordHash.Length > 0) ||
                                   (login.Length == 0 && g.HasPassword && mode == "password"));
                    var values = new Dictionary<string, object?> { ["login"] = login };
                    // Clearing the login also blanks the password. The password key is only added
                    // when it must change, so an untouched field leaves the stored hash as it is.
                    if (login.Length == 0) values["password"] = "";
                    else if (typedPassword.Length > 0) values["password"] = Passwords.Hash(typedPassword);
                    if (codeChanged) values["code"] = code;

                    await moments.Guests.UpdateAsync(id, values, ct);
                    // DropAccountAsync receives g as loaded before the save, so it sees the old
                    // state.
                    if (signOut) await moments.DropAccountAsync(ctx.Members, g, ct);

                    // The message key picks created, saved-and-signed-out, or plain saved, in that
                    // order of priority.
                    return PluginResult.Redirect("/admin/p/moments/guests/" + id,
                        ctx.T(isNew ? "moments.guest.created" : signOut ? "moments.guest.savedSignedOut" : "moments.saved"),
                        false);
                }

                case "newcode":
                {
                    // With a new guest g is null, so this falls through to rendering the page
                    // instead of redirecting.
                    if (g != null)
                    {
                        // The new code comes from NewCodeAsync using the configured format, and
                        // the account is always dropped afterwards, whatever the mode.
                        var code = await moments.NewCodeAsync(MomentsSettings.CodeFormat(ctx), ct);
                        await moments.Guests.UpdateAsync(g.Id, new Dictionary<string, object?> { ["code"] = code }, ct);
                        await moments.DropAccountAsync(ctx.Members, g, ct);
                        return PluginResult.Redirect("/admin/p/moments/guests/" + g.Id, ctx.T("moments.guest.newCodeDone"), false);
                    }
                    break;
                }

                case "delete":
                case "deleteall":
                {
                    if (g != null)
                    {
                        // Photos are erased first, with the deleteall flag choosing whether the
                        // guest's uploads go too. Then the account is dropped, and the guest row
                        // is deleted last.
                        await moments.EraseGuestAsync(ctx.Files, g.Id, ctx.Request.Action == "deleteall", ct);
                        await moments.DropAccountAsync(ctx.Members, g, ct);
                        await moments.Guests.DeleteAsync(g.Id, ct);
                        return PluginResult.Redirect("/admin/p/moments/guests", ctx.T("moments.guest.removed", g.Name), false);
                    }
                    break;
                }
            }
        }

        var photos = g != null ? await moments.PhotosOfGuestAsync(g.Id, ct) : (IReadOnlyList<Photo>)Array.Empty<Photo>();
        // Table names already in use become hints for the table field, shown once each regardless
        // of case, so "Garden" and "garden" appear once.
        var tables = (await moments.GuestsAsync(ct))
            .Select(x => x.Table).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t).ToList();
        // For a new guest the code is null and the link ends at "/moments/z/"; it is only shown
        // after the new-guest page has returned.
        var link = ctx.Site.Origin.TrimEnd('/') + "/moments/z/" + g?.Code;

        // Only the length from the code format is used here, as the number in the code placeholder
        // for new guests.
        var (codeLen, _) = MomentsSettings.CodeFormat(ctx);
        var form = Ui.Card(ctx.T(isNew ? "moments.guest.new" : "moments.guest.household"),
            Ui.Form(
                Ui.Hidden("action", "save"),
                Ui.Input("name", ctx.T("moments.name"), g?.Name ?? "") with
                {
                    Required = true,
                    Placeholder = ctx.T("moments.guest.namePlaceholder"),
                    Help = ctx.T("moments.guest.nameHelp")
                },
                Ui.Input("people", ctx.T("moments.guest.people"), g?.People ?? "") with
                {
                    Placeholder = ctx.T("moments.guest.peoplePlaceholder"),
                    Help = ctx.T("moments.guest.peopleHelp")
                },
                Ui.Grid(220,
                    Ui.Input("table", ctx.T("moments.guest.table"), g?.Table ?? "") with
                    {
                        Help = tables.Count > 0
                            ? ctx.T("moments.guest.tablesSoFar", string.Join(", ", tables))
                            : ctx.T("moments.guest.tableHelp")
                    },
                    isNew ? null : Ui.Checkbox("active", ctx.T("moments.guest.active"), g!.Active)),
                Ui.Input("code", ctx.T("moments.guest.code"), g?.CodeShown ?? "") with
                {
                    Placeholder = isNew ? ctx.T("moments.guest.codePlaceholder", M.N(codeLen)) : "",
                    Help = ctx.T("moments.guest.codeHelp", M.N(Codes.MinLength)) + (isNew ? "" : " " + ctx.T("moments.guest.codeHelpChange"))
                },
                Ui.Grid(220,
                    Ui.Input("login", ctx.T("moments.login.user"), g?.Login ?? "") with
                    {
                        Placeholder = ctx.T("moments.guest.loginPlaceholder"),
                        Help = ctx.T(mode == "code" ? "moments.guest.loginHelpOff" : "moments.guest.loginHelp")
                    },
                    Ui.Input("password", ctx.T(g?.HasPassword == true ? "moments.guest.newPassword" : "moments.login.password"), "", UiInputType.Password) with
                    {
                        Placeholder = g?.HasPassword == true ? ctx.T("moments.guest.passwordKeep") : "",
                        Help = ctx.T("moments.guest.passwordHelp", M.N(6))
                    }),
                Ui.TextArea("note", ctx.T("moments.guest.note"), g?.Note ?? "", 3),
                Ui.FormActions(Ui.Submit(ctx.T(isNew ? "moments.create" : "moments.save"))))
        );

        // A new guest gets only the intro and the form; none of the access, photo or removal cards
        // below are built.
        if (g == null)
            return PluginResult.Page(Ui.Stack(
                Ui.PageHead(ctx.T("moments.guest.newIntro"), ctx.T("moments.guest.new")),
                form), ctx.T("moments.guest.new"));

        var access = new List<(string, string)>();
        // In "password" mode the code and link rows are hidden. In "code" mode the login rows
        // appear only if the guest has a login, so a code-only guest without a login shows just
        // two rows.
        if (mode != "password")
        {
            access.Add((ctx.T("moments.cards.code"), g.CodeShown));
            access.Add((ctx.T("moments.guest.link"), link));
        }
        if (mode != "code" || g.Login.Length > 0)
        {
            access.Add((ctx.T("moments.login.user"), g.Login.Length > 0 ? g.Login : "–"));
            access.Add((ctx.T("moments.login.password"), g.HasPassword ? ctx.T("moments.guest.passwordSet") : "–"));
        }

        // The heading shows last-seen time and visit count once Visits is above 0, otherwise a
        // never-visited note.
        var page = Ui.Stack(
            Ui.PageHead(g.Visits > 0 ? ctx.T("moments.guest.lastSeenAt", M.Stamp(g.LastSeen)) + " · " + M.Count(ctx, g.Visits, "moments.count.visit.") : ctx.T("moments.guest.neverVisited"),
                g.Name),
            Ui.Columns(new[] { form }, new UiNode[] {
                Ui.Card(ctx.T("moments.guest.access"),
                    Ui.KeyValue(access.ToArray()),
                    Ui.Muted(ctx.T(mode == "password" ? "moments.guest.accessPassword" : "moments.guest.accessCode")),
                    Ui.Inline(
                        Ui.Button(ctx.T("moments.guest.card"), "/moments/karten?ids=" + g.Id, UiButtonKind.Secondary, "ti-id-badge-2") with { NewTab = true },
                        Ui.Button(ctx.T("moments.guest.whatsapp"), MomentsCards.WhatsAppUrl(ctx, g), UiButtonKind.Secondary, "ti-brand-whatsapp") with { NewTab = true },
                        mode != "password" ? Act(ctx.T("moments.guest.newCode"), new Dictionary<string, string> { ["action"] = "newcode" }, UiButtonKind.Secondary, ctx.T("moments.guest.newCodeConfirm"), "ti-refresh") : null)),
                Ui.Card(ctx.T("moments.photos") + " (" + photos.Count + ")",
                    photos.Count == 0
                        ? (UiNode)Ui.Muted(ctx.T("moments.guest.noPhotos"))
                        : Ui.Grid(90, photos.Take(12).Select(p => (UiNode)Ui.Img(Thumb(p.Id), p.FileName, 90)).ToArray())),
                Ui.Card(ctx.T("moments.remove"),
                    Ui.Muted(ctx.T("moments.guest.removeNote")),
                    Ui.Inline(
                        Act(ctx.T("moments.remove"), new Dictionary<string, string> { ["action"] = "delete" }, UiButtonKind.Danger,
                            ctx.T("moments.guest.removeConfirm", g.Name), "ti-user-minus"),
                        photos.Count > 0
                            ? Act(ctx.T("moments.guest.removeAll"), new Dictionary<string, string> { ["action"] = "deleteall" }, UiButtonKind.Danger,
                                ctx.T(photos.Count == 1 ? "moments.guest.removeAllConfirm.1" : "moments.guest.removeAllConfirm.n", g.Name, M.N(photos.Count)), "ti-trash")
                            : null)) }));

        return PluginResult.Page(page, g.Name);
    }
}
