// Stand-in for the service's server: the routes the clients call (paths as Api.cs, UpdateClient and
// AppRemoteConfigClient build them), the storage, the release feed, and the admin routes under /_stand-in/.
using System.Net;
using Newtonsoft.Json.Linq;

namespace IxraRia.StandInServer;

public static class Endpoints
{
    private static string Origin(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    private static ISet<string> Includes(HttpRequest r) =>
        r.Query["includes[]"].Concat(r.Query["includes"]).Where(v => v != null).Select(v => v!).ToHashSet();

    private static IReadOnlyList<long> Ids(HttpRequest r, string key) =>
        r.Query[key].Select(v => long.TryParse(v, out var id) ? id : throw ApiError.Invalid(key, "is not a number")).ToList();

    private static long? Long(HttpRequest r, string key) =>
        r.Query.TryGetValue(key, out var v) && long.TryParse(v, out var n) ? n : null;

    private static int Page(HttpRequest r) => Math.Max(1, (int?)Long(r, "page") ?? 1);

    private static int Per(HttpRequest r, int fallback) => Math.Clamp((int?)Long(r, "per") ?? fallback, 1, 500);

    public static void Map(WebApplication app, ServerState state, CableHub hub)
    {
        Session Auth(HttpContext c, bool allowPaused = false) => state.Authorize(c.Request.Headers.Authorization, allowPaused);

        // ---------------------------------------------------------------- reachability, sign-in, session
        app.MapGet("/api/ping", () => Json.Result(new JValue("pong")));

        app.MapPost("/api/v1/authentication_tokens", async c =>
            await Json.Result(state.SignIn(await Json.ReadBody(c.Request), c.Request.Host.Host, c.Request.Headers.UserAgent), 201).ExecuteAsync(c));
        app.MapPut("/api/v1/authentication_tokens/refresh", async c =>
            await Json.Result(state.Refresh(await Json.ReadBody(c.Request), c.Request.Host.Host)).ExecuteAsync(c));
        app.MapDelete("/api/v1/authentication_tokens", c =>
        {
            state.Revoke(Auth(c, allowPaused: true));
            return Results.NoContent().ExecuteAsync(c);
        });
        app.MapPost("/api/v1/user/sms_auth", async c =>
            await Json.Result(state.RequestCode("sms", await Json.ReadBody(c.Request), c.Request.Headers.UserAgent)).ExecuteAsync(c));
        app.MapPost("/api/v1/user/email_auth", async c =>
            await Json.Result(state.RequestCode("email", await Json.ReadBody(c.Request), c.Request.Headers.UserAgent)).ExecuteAsync(c));
        app.MapGet("/api/v1/current_actor", c => Json.Result(state.CurrentActor(Auth(c), Includes(c.Request))).ExecuteAsync(c));
        app.MapGet("/api/v1/firm", c => Json.Result(state.FirmLicense(Auth(c), Includes(c.Request))).ExecuteAsync(c));
        app.MapGet("/api/v1/sessions/pause_status", c =>
        {
            Auth(c); // a paused session answers 440 here
            return Json.Result(new JObject { ["paused"] = false }).ExecuteAsync(c);
        });
        app.MapPost("/api/v1/sessions/resume", c =>
        {
            var session = Auth(c, allowPaused: true);
            state.Pause(session.User.Email, false);
            return Json.Result(new JObject { ["paused"] = false }).ExecuteAsync(c);
        });
        app.MapPost("/api/v1/desktop/one_time_tokens", c =>
            Json.Result(new JObject { ["one_time_token"] = state.CreateOneTimeToken(Auth(c)) }, 201).ExecuteAsync(c));
        app.MapGet("/desktop_token_auths", c =>
        {
            var signedIn = state.ConsumeOneTimeToken(c.Request.Query["auth_token"].ToString());
            var redirect = c.Request.Query["redirect_url"].ToString();
            var page = signedIn is { } s
                ? $"<html><body><p>Signed in to the web app as {WebUtility.HtmlEncode(s.User.Email)} ({WebUtility.HtmlEncode(s.Firm.Name)}).</p>" +
                  $"<p>Next: <a href=\"{WebUtility.HtmlEncode(redirect)}\">{WebUtility.HtmlEncode(redirect)}</a></p></body></html>"
                : "<html><body><p>The sign-in link is not valid or was already used.</p></body></html>";
            return Results.Content(page, "text/html; charset=utf-8", statusCode: signedIn is null ? 401 : 200).ExecuteAsync(c);
        });

        // ---------------------------------------------------------------- accounts ("clients")
        app.MapGet("/api/v1/clients", c =>
        {
            var q = c.Request.Query;
            return Json.Result(state.ListAccounts(Auth(c), Per(c.Request, 25), Page(c.Request), q["q[updated_at_gt]"],
                q["q[account_name_or_code_cont]"], q.ContainsKey("includes[no_filters_meta]"), Includes(c.Request).Contains("policy"),
                Origin(c))).ExecuteAsync(c);
        });
        app.MapGet("/api/v1/clients/{id:long}", (HttpContext c, long id) =>
            Json.Result(state.GetAccount(Auth(c), id, Includes(c.Request).Contains("policy"), Origin(c))));
        app.MapPost("/api/v1/clients", async c =>
            await Json.Result(state.CreateAccount(Auth(c), await Json.ReadBody(c.Request), Origin(c)), 201).ExecuteAsync(c));
        app.MapPost("/api/v1/clients/{id:long}/documents/batch_notify_client", async (HttpContext c, long id) =>
        {
            state.NotifyClient(Auth(c), id, await Json.ReadBody(c.Request));
            return Results.NoContent();
        });

        // ---------------------------------------------------------------- directories
        app.MapGet("/api/v3/firm/clients/{acc:long}/directories", (HttpContext c, long acc) =>
        {
            var q = c.Request.Query;
            return Json.Result(state.QueryDirectories(Auth(c), acc, q["q[parent_id_null]"] == "true", Long(c.Request, "q[parent_id_eq]"),
                Ids(c.Request, "q[id_in][]"), q.ContainsKey("per") ? Per(c.Request, 500) : null, Page(c.Request), Includes(c.Request)));
        });
        app.MapPost("/api/v3/firm/clients/{acc:long}/directories", async (HttpContext c, long acc) =>
            Json.Result(state.CreateDirectory(Auth(c), acc, await Json.ReadBody(c.Request), Includes(c.Request)), 201));
        app.MapMethods("/api/v1/directories/{id:long}", ["PATCH"], async (HttpContext c, long id) =>
            Json.Result(state.RenameDirectory(Auth(c), id, await Json.ReadBody(c.Request))));
        app.MapDelete("/api/v1/clients/{acc:long}/directories/{id:long}", (HttpContext c, long acc, long id) =>
        {
            state.DeleteDirectory(Auth(c), acc, id);
            return Results.NoContent();
        });
        app.MapPost("/api/v1/clients/{acc:long}/document_tree_nodes/move", async (HttpContext c, long acc) =>
            Json.Result(state.MoveNodes(Auth(c), acc, await Json.ReadBody(c.Request))));
        app.MapPost("/api/v1/clients/{acc:long}/document_tree_nodes/batch_destroy", async (HttpContext c, long acc) =>
        {
            var body = await Json.ReadBody(c.Request);
            state.DeleteDocuments(Auth(c), acc, ServerState.Longs(body["document_ids"]));
            return Results.NoContent();
        });

        // ---------------------------------------------------------------- documents
        app.MapPost("/api/v1/clients/{acc:long}/documents/batch_create", async (HttpContext c, long acc) =>
            Json.Result(state.BatchCreate(Auth(c), acc, await Json.ReadBody(c.Request), Origin(c)), 201));
        app.MapGet("/api/v3/firm/clients/{acc:long}/documents", (HttpContext c, long acc) =>
            Json.Result(state.QueryDocuments(Auth(c), acc, Long(c.Request, "q[doc_dir_id_eq]"), Ids(c.Request, "q[id_in][]"),
                Per(c.Request, 500), Page(c.Request), Includes(c.Request), Origin(c))));
        app.MapGet("/api/v3/firm/documents", (HttpContext c) =>
            Json.Result(state.QueryDocuments(Auth(c), null, null, Ids(c.Request, "q[id_in][]"),
                Per(c.Request, 500), Page(c.Request), Includes(c.Request), Origin(c))));
        app.MapGet("/api/v1/clients/{acc:long}/documents/{id:long}", (HttpContext c, long acc, long id) =>
            Json.Result(state.GetDocumentV1(Auth(c), acc, id, Origin(c))));
        app.MapMethods("/api/v1/clients/{acc:long}/documents/{id:long}", ["PATCH"], async (HttpContext c, long acc, long id) =>
            Json.Result(state.PatchDocument(Auth(c), acc, id, await Json.ReadBody(c.Request), Origin(c))));
        app.MapDelete("/api/v1/clients/{acc:long}/documents/{id:long}", (HttpContext c, long acc, long id) =>
        {
            state.DeleteDocuments(Auth(c), acc, [id]);
            return Results.NoContent();
        });
        app.MapPost("/api/v1/clients/{acc:long}/documents/{id:long}/restore", (HttpContext c, long acc, long id) =>
            Json.Result(state.RestoreDocument(Auth(c), acc, id, Origin(c))));
        app.MapPost("/api/v1/clients/{acc:long}/tax_returns", async (HttpContext c, long acc) =>
            Json.Result(state.CreateTaxReturn(Auth(c), acc, await Json.ReadBody(c.Request)), 201));

        // The document's bytes (legacy download, not under /api), and the download_path that redirects to the storage.
        app.MapGet("/app/clients/{acc:long}/docs/downloads/{id:long}", (HttpContext c, long acc, long id) =>
        {
            var (doc, blob) = state.DocumentContent(Auth(c), acc, id);
            return Results.Bytes(blob.Data!, blob.ContentType, doc.Name, enableRangeProcessing: true);
        });
        app.MapGet("/api/v3/firm/documents/{id:long}/download", (HttpContext c, long id) =>
        {
            var doc = state.DocumentOfFirm(Auth(c), id);
            return Results.Redirect(state.StorageUrl(Origin(c), "blobs", doc.BlobId));
        });

        // ---------------------------------------------------------------- blobs and storage
        app.MapPost("/api/v1/blobs", async c =>
        {
            var session = Auth(c);
            if (!c.Request.HasFormContentType) throw new ApiError(400, "bad_request", "Expected a multipart form with a 'file' part.");
            var form = await c.Request.ReadFormAsync();
            var file = form.Files["file"] ?? throw ApiError.Invalid("file", "File can't be blank");
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var name = Uri.UnescapeDataString(file.FileName.Trim('"'));
            await Json.Result(state.UploadBlobV1(session, name, file.ContentType, buffer.ToArray(), c.Request.Query["verify_checksum"]), 201)
                .ExecuteAsync(c);
        });
        app.MapDelete("/api/v1/blobs/{signedId}", (HttpContext c, string signedId) =>
        {
            state.DeleteBlob(Auth(c), signedId);
            return Results.NoContent();
        });
        app.MapPost("/api/v3/blobs", async c =>
            await Json.Result(state.CreateBlobV3(Auth(c), await Json.ReadBody(c.Request), Origin(c)), 201).ExecuteAsync(c));
        app.MapGet("/api/v3/blobs/{signedId}", (HttpContext c, string signedId) =>
            Json.Result(state.GetBlobV3(Auth(c), signedId, Origin(c))));
        app.MapGet("/api/v3/blobs/{signedId}/download", (HttpContext c, string signedId) =>
        {
            var blob = state.BlobOfFirm(Auth(c), signedId);
            return Results.Redirect(state.StorageUrl(Origin(c), "blobs", blob.SignedId));
        });
        app.MapPut("/storage/uploads/{id}", async (HttpContext c, string id) =>
        {
            using var buffer = new MemoryStream();
            await c.Request.Body.CopyToAsync(buffer);
            state.PutDirectUpload(id, Long(c.Request, "expires") ?? 0, c.Request.Query["signature"], c.Request.Headers["Content-MD5"], buffer.ToArray());
            return Results.Ok();
        });
        app.MapGet("/storage/blobs/{id}", (HttpContext c, string id) =>
        {
            state.CheckStorageSignature("blobs", id, Long(c.Request, "expires") ?? 0, c.Request.Query["signature"]);
            var blob = state.BlobById(id);
            return Results.Bytes(blob.Data!, blob.ContentType, enableRangeProcessing: true);
        });

        // ---------------------------------------------------------------- flags, feedback, countries, subdomains
        app.MapGet("/api/v1/feature_flags", c =>
        {
            // The client sends no token here; with one, the firm's own flags are answered.
            var firm = c.Request.Headers.Authorization.Count > 0 ? Auth(c).Firm : null;
            return Json.Result(state.FeatureFlags(firm)).ExecuteAsync(c);
        });
        app.MapPost("/api/v1/error_report", async c =>
        {
            if (!c.Request.HasFormContentType) throw new ApiError(400, "bad_request", "Expected a multipart form.");
            await Json.Result(state.StoreErrorReport(await c.Request.ReadFormAsync()), 201).ExecuteAsync(c);
        });
        app.MapGet("/api/v1/geo_info/country", () => Json.Result(state.GeoCountry()));
        app.MapGet("/api/v3/countries", () => Json.Result(state.Countries()));
        app.MapGet("/api/v1/cluster_by_country/{iso}", (HttpContext c, string iso) => Json.Result(state.ClusterByCountry(iso, Origin(c))));
        app.MapGet("/api/v1/subdomains", (HttpContext c) => Json.Result(state.Subdomains(c.Request.Query["value_eq"])));

        // ---------------------------------------------------------------- web socket
        app.Map("/cable", hub.HandleAsync);

        // ---------------------------------------------------------------- release feed and remote config
        // Laid out as https://files.example/desktop/ (prod) and https://staging-desktop.example/qa/ (QA) are.
        foreach (var env in new[] { "desktop", "qa" })
        {
            app.MapGet($"/{env}/win/WinReleaseInfo_V1.json", () => Json.Result(ReleaseInfo(state.Release)));
            app.MapGet($"/{env}/mac/MacReleaseInfo_V1.json", () => Json.Result(ReleaseInfo(state.Release)));
            app.MapGet($"/{env}/{{platform:regex(^(win|mac)$)}}/{{*path}}", (string path) =>
                path == state.Release.InstallerX64Path || path == state.Release.InstallerArm64Path
                    ? Results.Bytes(System.Text.Encoding.UTF8.GetBytes(state.Release.InstallerText), "application/octet-stream", Path.GetFileName(path))
                    : Json.Result(ApiError.NotFound("Installer").ToJson(), 404));
            app.MapGet($"/{env}/AppRemoteConfig_V1.json", () => Json.Result(state.Seed.RemoteConfig));
        }

        // ---------------------------------------------------------------- admin (the stand-in's own; no client calls these)
        app.MapPost("/_stand-in/pause", (string email) =>
        {
            state.Pause(email, true);
            return Results.NoContent();
        });
        app.MapPost("/_stand-in/resume", (string email) =>
        {
            state.Pause(email, false);
            return Results.NoContent();
        });
        app.MapGet("/_stand-in/codes", (string email) => Json.Result(state.Codes(email)));
        app.MapPost("/_stand-in/documents/{id:long}/rename", (long id, string name) =>
        {
            state.AdminRenameDocument(id, name);
            return Results.NoContent();
        });
        app.MapPost("/_stand-in/documents/{id:long}/lock", (long id) =>
        {
            state.AdminLockDocument(id);
            return Results.NoContent();
        });
        app.MapPost("/_stand-in/accounts/{id:long}/touch", (long id, string? what, string? name, bool? archived) =>
        {
            state.TouchAccount(id, what ?? "client", name, archived);
            return Results.NoContent();
        });
        app.MapPost("/_stand-in/release", (string? version, string? minimal_supported_version) =>
        {
            if (!string.IsNullOrEmpty(version)) state.Release.Version = version;
            if (minimal_supported_version != null) state.Release.MinimalSupportedVersion = minimal_supported_version;
            return Json.Result(ReleaseInfo(state.Release));
        });
    }

    /// <summary>The release feed (013 ReleaseInfo: "MinimalSupportedVersion" carries no JSON name of its own).</summary>
    private static JObject ReleaseInfo(Release r) => new()
    {
        ["version"] = r.Version,
        ["MinimalSupportedVersion"] = r.MinimalSupportedVersion,
        ["installer_x64_path"] = r.InstallerX64Path,
        ["installer_arm64_path"] = r.InstallerArm64Path,
    };
}
