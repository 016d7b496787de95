// Stand-in for the product's own web back end that the add-in's REST client (Consent/Api.cs, Consent/TaskApi.cs) calls:
// the Planner service under WebSetting.UrlPrefix ("api/..."), the sign-in used by the Signin window, the SharePoint
// REST file calls of TaskApi.UploadSettingFile/GetSettingFile. Data lives in memory, seeded from the JSON file given as first non-option argument.
// Run: dotnet run --project stubs/PlannerServer -- --urls http://127.0.0.1:5080 stubs/PlannerServer/seed.json
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

const string CookieName = "PlannerAuth";
const string TokenHeader = "X-RequestVerificationToken";
var Relaxed = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

var hostArgs = new List<string>();
string? seedPath = null;
for (int i = 0; i < args.Length; i++)
{
    if (args[i].StartsWith("--"))
    {
        hostArgs.Add(args[i]);
        if (!args[i].Contains('=') && i + 1 < args.Length) hostArgs.Add(args[++i]);
    }
    else seedPath ??= args[i];
}
if (seedPath == null || !File.Exists(seedPath))
{
    Console.Error.WriteLine("usage: PlannerServer --urls http://127.0.0.1:PORT <seed.json>");
    return 2;
}

var builder = WebApplication.CreateBuilder(hostArgs.ToArray());
var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
if (urls.Split(';').Any(u => !Uri.TryCreate(u, UriKind.Absolute, out var uri) || uri.Host != "127.0.0.1"))
{
    Console.Error.WriteLine("--urls must name 127.0.0.1 only");
    return 2;
}
builder.WebHost.UseUrls(urls);
var app = builder.Build();

var store = new Store(JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject());

// ---- sign-in (Signin window) ----
app.MapPost("/api/signin", async (HttpContext ctx) =>
{
    var body = await ReadJson(ctx);
    var email = body?["email"]?.GetValue<string>();
    lock (store)
    {
        var user = store.Users.Values.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
        if (user == null) return Results.Unauthorized();
        var login = new Login(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"), user);
        store.Logins[login.Id] = login;
        ctx.Response.Cookies.Append(CookieName, login.Id, new CookieOptions { Path = "/", HttpOnly = true });
        return Json(new JsonObject { ["token"] = login.Token, ["email"] = user.Email, ["displayName"] = user.DisplayName });
    }
});
app.MapPost("/api/signout", (HttpContext ctx) =>
{
    lock (store)
    {
        if (Auth(ctx, false) is not { } s) return Results.Unauthorized();
        store.Logins.Remove(s.Id);
    }
    ctx.Response.Cookies.Delete(CookieName, new CookieOptions { Path = "/" });
    return Results.Text("true", "application/json");
});

// ---- groups and plans ----
IResult ListGroups(HttpContext ctx)
{
    lock (store)
    {
        if (Auth(ctx, false) is not { } s) return Results.Unauthorized();
        var q = ctx.Request.Query;
        var groups = store.GroupsOf(s.User).Where(g => q["filtertype"].ToString() switch
        {
            "2" => s.User.Favourites.Contains(g.Id),
            "1" => !s.User.Favourites.Contains(g.Id),
            _ => true
        });
        int.TryParse(q["skip"], out var skip);
        if (!int.TryParse(q["count"], out var count)) count = int.MaxValue;
        var list = new JsonArray(groups.Skip(skip).Take(count).Select(g => (JsonNode)g.ToJson()).ToArray());
        return Value(new JsonObject { ["groups"] = list });
    }
}
app.MapGet("/api/groups", ListGroups);
app.MapGet("/api/subscribedgroups", ListGroups);

app.MapPut("/api/plans/groups", async (HttpContext ctx) =>
{
    var body = await ReadJson(ctx);
    lock (store)
    {
        if (Auth(ctx, false) is not { } s) return Results.Unauthorized();
        var result = new JsonObject();
        foreach (var id in body?["groupIds"]?.AsArray().Select(n => n?.GetValue<string>()) ?? [])
            if (store.GroupsOf(s.User).FirstOrDefault(g => g.Id == id) is { PlanId: not null } g) result[g.Id] = g.PlanId;
        return Json(result);
    }
});

app.MapGet("/api/plannerplans/{planId}", (HttpContext ctx, string planId) =>
{
    lock (store)
    {
        if (Auth(ctx, false) is not { } s) return Results.Unauthorized();
        if (store.PlanGroup(s.User, planId) is not { } g) return Results.NotFound();
        var site = BaseUrl(ctx) + "sites/" + g.Id + "/";
        var o = g.ToJson();
        o["SharedWith"] = new JsonArray(g.Members.Select(m => (JsonNode)JsonValue.Create(m)!).ToArray());
        o["LastReadTime"] = DateTime.UtcNow.ToString("o");
        o["Version"] = g.PlanVersion;
        o["Categories"] = new JsonArray(g.Categories.Select(c => (JsonNode)JsonValue.Create(c)!).ToArray());
        o["Groups"] = new JsonArray(new JsonObject { ["GroupId"] = g.Id });
        o["SharepointSiteWorkLoadUrl"] = site + "_layouts/";
        o["SharepointWorkloadFallbackUrl"] = site;
        o["ExchangeConversationsWorkLoadUrl"] = BaseUrl(ctx) + "conversations/" + g.Id + "/";
        o["OtherWorkLoads"] = new JsonArray(new JsonObject { ["WorkLoadName"] = "OneNote", ["WorkLoadUrl"] = site + "_layouts/15/open-notebook/SiteAssets/Notebook" });
        return Value(o);
    }
});

app.MapGet("/api/group/img/{groupId}", (HttpContext ctx, string groupId) =>
{
    lock (store)
    {
        if (Auth(ctx, false) is not { } s) return Results.Unauthorized();
        if (store.GroupsOf(s.User).FirstOrDefault(g => g.Id == groupId) is not { } g) return Results.NotFound();
        return Results.Bytes(g.Photo, "image/jpeg");
    }
});

app.MapGet("/api/groups/{groupId}/groupDocuments", (HttpContext ctx, string groupId) =>
{
    lock (store)
    {
        if (Auth(ctx, false) is not { } s) return Results.Unauthorized();
        if (store.GroupsOf(s.User).FirstOrDefault(g => g.Id == groupId) is not { } g) return Results.NotFound();
        var folder = ctx.Request.Query["folderId"].ToString();
        return Value(new JsonArray(g.Documents.Where(d => (d.Folder ?? "") == folder)
            .Select(d => (JsonNode)new JsonObject { ["Id"] = d.Id, ["Name"] = d.Name, ["Url"] = DocUrl(ctx, g, d), ["Type"] = d.IsFolder ? "Folder" : "File" }).ToArray()));
    }
});

// ---- buckets ----
app.MapGet("/api/plannerBuckets/plans/{planId}", (HttpContext ctx, string planId) =>
{
    lock (store)
    {
        if (Auth(ctx, false) is not { } s) return Results.Unauthorized();
        if (store.PlanGroup(s.User, planId) is not { } g) return Results.NotFound();
        return Value(new JsonObject
        {
            ["Buckets"] = new JsonArray(g.Buckets.Select(b => b.DeepClone()).ToArray()),
            ["Groups"] = new JsonArray(g.Buckets.Select(b => (JsonNode)new JsonObject { ["Id"] = b["id"]?.DeepClone(), ["Name"] = b["name"]?.DeepClone(), ["DisplayName"] = b["name"]?.DeepClone() }).ToArray()),
            ["Success"] = true
        });
    }
});
app.MapPost("/api/plannerBuckets", async (HttpContext ctx) =>
{
    var bucket = (await ReadJson(ctx))?.AsObject();
    lock (store)
    {
        if (Auth(ctx, true) is not { } s) return Results.Unauthorized();
        if (bucket == null || store.PlanGroup(s.User, Str(bucket, "planId")) is not { } g) return Results.BadRequest();
        bucket["id"] = NewId();
        if (Str(bucket, "orderHint") == null) bucket["orderHint"] = DateTime.UtcNow.Ticks.ToString();
        g.Buckets.Add(bucket);
        return Json(bucket.DeepClone());
    }
});

// ---- tasks ----
app.MapGet("/api/plannertasks/plans/{planId?}", (HttpContext ctx, string? planId) =>
{
    lock (store)
    {
        if (Auth(ctx, false) is not { } s) return Results.Unauthorized();
        var plans = store.GroupsOf(s.User).Select(g => g.PlanId).ToHashSet();
        if (!string.IsNullOrEmpty(planId) && !plans.Contains(planId)) return Results.NotFound();
        var tasks = store.Tasks.Values.Where(t => string.IsNullOrEmpty(planId) ? plans.Contains(Str(t, "planId")) : Str(t, "planId") == planId).ToList();
        return Value(new JsonObject
        {
            ["Items"] = new JsonArray(tasks.Where(t => Int(t, "percentComplete") != 3).Select(t => t.DeepClone()).ToArray()),
            ["CompletedItems"] = new JsonArray(tasks.Where(t => Int(t, "percentComplete") == 3).Select(t => t.DeepClone()).ToArray())
        });
    }
});

app.MapPost("/api/plannertasks", async (HttpContext ctx) =>
{
    var task = (await ReadJson(ctx))?["task"]?.AsObject();
    lock (store)
    {
        if (Auth(ctx, true) is not { } s) return Results.Unauthorized();
        if (task == null || store.PlanGroup(s.User, Str(task, "planId")) == null) return Results.BadRequest();
        task.Parent?.AsObject().Remove("task");
        store.AddTask(task, s.User.Id);
        return Json(Result(store, task, 1, 1, true));
    }
});

app.MapPut("/api/plannertasks", async (HttpContext ctx) =>
{
    var body = await ReadJson(ctx);
    lock (store)
    {
        if (Auth(ctx, true) is not { } s) return Results.Unauthorized();
        var original = body?["originalTask"] as JsonObject;
        var updated = body?["updatedTask"] as JsonObject;
        if (updated == null || !store.Tasks.TryGetValue(Str(updated, "id") ?? Str(original, "id") ?? "", out var task)
            || store.PlanGroup(s.User, Str(task, "planId")) == null) return Results.NotFound();
        var before = Int(task, "Version") ?? 0;
        var changed = false;
        foreach (var (name, value) in updated.ToList())
        {
            if (name is "id" or "Version" or "createdBy" or "createdDateTime" || JsonNode.DeepEquals(original?[name], value)) continue;
            if (name == "assignedTo" && !string.IsNullOrEmpty(value?.ToString()))
            {
                task["assignedBy"] = s.User.Id;
                task["assignedDateTime"] = Now();
            }
            if (name == "percentComplete") task["completedDateTime"] = value?.ToString() == "3" ? Now() : null;
            task[name] = value?.DeepClone();
            changed = true;
        }
        if (changed) task["Version"] = before + 1;
        return Json(Result(store, task, before, before + (changed ? 1 : 0), false));
    }
});

app.MapDelete("/api/plannertasks", async (HttpContext ctx) =>
{
    var body = await ReadJson(ctx);
    lock (store)
    {
        if (Auth(ctx, true) is not { } s) return Results.Unauthorized();
        var id = Str(body as JsonObject, "id") ?? "";
        if (!store.Tasks.TryGetValue(id, out var task) || store.PlanGroup(s.User, Str(task, "planId")) == null) return Results.NotFound();
        store.Tasks.Remove(id);
        store.Details.Remove(id);
        return Json(new JsonObject { ["id"] = id, ["Result"] = "Deleted" });
    }
});

// one URL (with or without trailing slash) for details read, details update and attachment add/edit/delete
app.MapPut("/api/plannertasks/details", async (HttpContext ctx) =>
{
    var body = (await ReadJson(ctx)) as JsonObject;
    lock (store)
    {
        if (body?["taskIds"] is JsonArray ids)
        {
            if (Auth(ctx, false) is not { } reader) return Results.Unauthorized();
            var plans = store.GroupsOf(reader.User).Select(g => g.PlanId).ToHashSet();
            return Json(new JsonArray(ids.Select(i => i?.GetValue<string>() ?? "")
                .Where(i => store.Tasks.TryGetValue(i, out var t) && plans.Contains(Str(t, "planId")) && store.Details.ContainsKey(i))
                .Select(i => store.Details[i].DeepClone()).ToArray()));
        }
        if (Auth(ctx, true) is not { } s) return Results.Unauthorized();
        var id = Str(body?["updatedTaskDetails"] as JsonObject, "Id") ?? Str(body?["originalTaskDetails"] as JsonObject, "Id") ?? Str(body?["task"] as JsonObject, "id") ?? "";
        if (!store.Details.TryGetValue(id, out var details) || store.PlanGroup(s.User, Str(store.Tasks[id], "planId")) == null) return Results.NotFound();
        if (body!["updatedTaskDetails"] is JsonObject upd)
        {
            foreach (var (name, value) in upd.ToList())
                if (name is not ("Id" or "Attachments") && value != null) details[name] = value.DeepClone();
        }
        else if (body.ContainsKey("updatedAttachment") || body.ContainsKey("oldAttachmentUrl"))
        {
            var attachments = details["Attachments"]!.AsArray();
            // without an old address, an attachment of the same address is updated in place
            var old = Str(body, "oldAttachmentUrl") ?? Str(body["updatedAttachment"] as JsonObject, "Url");
            var at = attachments.ToList().FindIndex(a => Str(a as JsonObject, "Url") == old);
            var replaced = at < 0 ? null : attachments[at] as JsonObject;
            if (old != null) foreach (var a in attachments.Where(a => Str(a as JsonObject, "Url") == old).ToList()) attachments.Remove(a);
            if (body["updatedAttachment"] is JsonObject att)
            {
                att = att.DeepClone().AsObject();
                if (Str(att, "Id") == null) att["Id"] = Str(replaced, "Id") ?? NewId();
                attachments.Insert(at < 0 ? attachments.Count : at, att);
            }
        }
        else return Results.BadRequest();
        var v = Int(store.Tasks[id], "Version") ?? 0;
        return Json(Result(store, store.Tasks[id], v, v, true));
    }
});

app.MapPut("/api/plannertasks/{taskId}/attachments", async (HttpContext ctx, string taskId) =>
{
    var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
    var file = form?.Files.GetFile("file") ?? form?.Files.FirstOrDefault();
    byte[]? bytes = null;
    if (file != null) { using var ms = new MemoryStream(); await file.CopyToAsync(ms); bytes = ms.ToArray(); }
    lock (store)
    {
        if (Auth(ctx, true) is not { } s) return Results.Unauthorized();
        var g = store.GroupsOf(s.User).FirstOrDefault(x => x.Id == ctx.Request.Query["groupId"].ToString());
        if (file == null || !store.Details.TryGetValue(taskId, out var details)) return Json(new JsonObject { ["ResultCode"] = 1 });
        if (g == null || Str(store.Tasks[taskId], "planId") != g.PlanId) return Json(new JsonObject { ["ResultCode"] = 2 });
        var name = Path.GetFileName(file.FileName);
        var doc = g.Documents.FirstOrDefault(d => d.Name == name && d.Folder == null) ?? new Doc(NewId(), name, null, false);
        doc.Content = bytes;
        if (!g.Documents.Contains(doc)) g.Documents.Add(doc);
        var att = new JsonObject { ["Id"] = doc.Id, ["Name"] = name, ["FileName"] = name, ["Url"] = DocUrl(ctx, g, doc), ["Type"] = "documentation" };
        details["Attachments"]!.AsArray().Add(att.DeepClone());
        return Json(new JsonObject { ["UpdatedTaskDetails"] = details.DeepClone(), ["CurrentItem"] = att, ["ResultCode"] = 0 });
    }
});

// ---- users ----
app.MapPost("/api/userdetails/bulk", async (HttpContext ctx) =>
{
    var body = await ReadJson(ctx);
    lock (store)
    {
        if (Auth(ctx, true) is not { } s) return Results.Unauthorized();
        var ids = body?["ids"]?.AsArray().Select(n => n?.GetValue<string>()).ToList() ?? [];
        return Json(new JsonArray(store.Users.Values.Where(u => ids.Any(i => i == u.Id || string.Equals(i, u.Email, StringComparison.OrdinalIgnoreCase)))
            .Select(u => (JsonNode)u.ToJson()).ToArray()));
    }
});
app.MapGet("/api/planneruser/plans/{planId}/users", (HttpContext ctx, string planId) =>
{
    lock (store)
    {
        if (Auth(ctx, false) is not { } s) return Results.Unauthorized();
        if (store.PlanGroup(s.User, planId) is not { } g) return Results.NotFound();
        var q = ctx.Request.Query;
        int.TryParse(q["skip"], out var skip);
        if (!int.TryParse(q["count"], out var count)) count = int.MaxValue;
        return Value(new JsonArray(g.Members.Skip(skip).Take(count).Select(m => (JsonNode)store.Users[m].ToJson()).ToArray()));
    }
});
app.MapGet("/api/me", (HttpContext ctx) =>
{
    lock (store)
    {
        if (Auth(ctx, false) is not { } s) return Results.Unauthorized();
        var u = s.User;
        return Value(new JsonObject
        {
            ["Id"] = u.Email,
            ["LastReadTime"] = s.Started,
            ["Data"] = new JsonObject { ["HadPlan"] = store.GroupsOf(u).Any().ToString().ToLowerInvariant(), ["PrimaryEmail"] = u.Email },
            ["SecondaryEmails"] = new JsonArray()
        });
    }
});

// ---- conversation posts ----
app.MapPost("/api/conversations/posts", async (HttpContext ctx) =>
{
    var body = await ReadJson(ctx);
    lock (store)
    {
        if (Auth(ctx, true) is not { } s) return Results.Unauthorized();
        var id = Str(body as JsonObject, "taskId") ?? "";
        if (body?["newPost"] is not JsonObject post || !store.Tasks.TryGetValue(id, out var task) || store.PlanGroup(s.User, Str(task, "planId")) == null) return Results.BadRequest();
        var before = Int(task, "Version") ?? 0;
        var thread = Str(task, "conversationThreadId");
        if (thread == null)
        {
            task["conversationThreadId"] = thread = NewId();
            task["Version"] = before + 1;
        }
        post = post.DeepClone().AsObject();
        post["Id"] = NewId();
        post["ConversationThreadId"] = thread;
        post["CreatedDateTime"] = Now();
        post["ReceivedDateTime"] = Now();
        post["LastModifiedDateTime"] ??= Now();
        var sender = new JsonObject { ["EmailAddress"] = new JsonObject { ["Address"] = s.User.Email, ["Name"] = s.User.DisplayName } };
        post["From"] ??= sender.DeepClone();
        post["Sender"] = sender;
        if (!store.Posts.TryGetValue(thread, out var posts)) store.Posts[thread] = posts = [];
        posts.Add(post);
        return Json(Result(store, task, before, Int(task, "Version") ?? 0, false));
    }
});
app.MapGet("/api/plannertasks/{taskId}/conversation/posts", (HttpContext ctx, string taskId) =>
{
    lock (store)
    {
        if (Auth(ctx, false) is not { } s) return Results.Unauthorized();
        if (!store.Tasks.TryGetValue(taskId, out var task) || store.PlanGroup(s.User, Str(task, "planId")) == null) return Results.NotFound();
        var thread = Str(task, "conversationThreadId") ?? ctx.Request.Query["conversationThreadId"].ToString();
        return Value(new JsonArray((store.Posts.GetValueOrDefault(thread) ?? []).Select(p => p.DeepClone()).ToArray()));
    }
});

// ---- SharePoint site of each group: REST file calls and document downloads ----
app.MapMethods("/sites/{groupId}/{**rest}", ["GET", "POST"], async (HttpContext ctx, string groupId) =>
{
    var path = Uri.UnescapeDataString(ctx.Request.Path.Value!);
    var rest = Regex.Replace(path.Substring(("/sites/" + groupId + "/").Length), "^_layouts/(15/)?", "");
    byte[] body;
    using (var ms = new MemoryStream()) { await ctx.Request.Body.CopyToAsync(ms); body = ms.ToArray(); }
    lock (store)
    {
        if (Auth(ctx, false) is not { } s) return Results.Unauthorized();
        if (store.GroupsOf(s.User).FirstOrDefault(x => x.Id == groupId) is not { } g) return Results.NotFound();
        var post = HttpMethods.IsPost(ctx.Request.Method);
        // A POST to _api/contextinfo hands back the login's one fixed digest with a 1800-second
        // timeout, but nothing here checks the digest's age, so in this stub it stays valid for
        // the whole login, unlike SharePoint, which rejects a form digest once its timeout has
        // passed.
        if (post && rest == "_api/contextinfo")
            return Results.Text(new JsonObject { ["d"] = new JsonObject { ["GetContextWebInformation"] = new JsonObject { ["FormDigestValue"] = s.Digest, ["FormDigestTimeoutSeconds"] = 1800, ["WebFullUrl"] = BaseUrl(ctx) + "sites/" + g.Id } } }.ToJsonString(), "application/json;odata=verbose");
        var add = Regex.Match(rest, @"^_api/web/GetFolderByServerRelativeUrl\('(.*)'\)/Files/add\(overwrite=(true|false), *url='(.*)'\)$");
        if (post && add.Success)
        {
            if (ctx.Request.Headers["X-RequestDigest"].ToString() != s.Digest) return Results.StatusCode(StatusCodes.Status403Forbidden);
            var folder = add.Groups[1].Value.Trim('/');
            var doc = g.Documents.FirstOrDefault(d => d.Folder == folder && d.Name == add.Groups[3].Value);
            if (doc != null && add.Groups[2].Value == "false") return Results.Conflict();
            // Adding a file to a folder that no stored document names simply records the file
            // under that folder name, unlike SharePoint, where adding a file to a folder that does
            // not exist fails.
            if (doc == null) g.Documents.Add(doc = new Doc(NewId(), add.Groups[3].Value, folder, false));
            doc.Content = body;
            return Results.Text(new JsonObject { ["d"] = new JsonObject { ["Name"] = doc.Name, ["ServerRelativeUrl"] = "/sites/" + g.Id + "/" + folder + "/" + doc.Name, ["Length"] = body.Length } }.ToJsonString(), "application/json;odata=verbose");
        }
        var get = Regex.Match(rest, @"^_api/web/GetFolderByServerRelativeUrl\('(.*)'\)/Files\('(.*)'\)/\$value$");
        if (!post && get.Success)
        {
            var doc = g.Documents.FirstOrDefault(d => d.Folder == get.Groups[1].Value.Trim('/') && d.Name == get.Groups[2].Value);
            return doc?.Content == null ? Results.NotFound() : Results.Bytes(doc.Content, "application/octet-stream");
        }
        var file = g.Documents.FirstOrDefault(d => !d.IsFolder && d.Content != null && (d.Folder == null ? d.Name : d.Folder + "/" + d.Name) == rest);
        return !post && file != null ? Results.Bytes(file.Content!, "application/octet-stream", file.Name) : Results.NotFound();
    }
});

app.Run();
return 0;

// ---- shared functions ----
Login? Auth(HttpContext ctx, bool tokenRequired)
{
    var id = ctx.Request.Cookies[CookieName];
    if (id == null || !store.Logins.TryGetValue(id, out var s)) return null;
    var token = ctx.Request.Headers[TokenHeader].ToString();
    return (tokenRequired || token.Length > 0) && token != s.Token ? null : s;
}

static async Task<JsonNode?> ReadJson(HttpContext ctx)
{
    try { return await JsonNode.ParseAsync(ctx.Request.Body); }
    catch (JsonException) { return null; }
}

IResult Json(JsonNode? node) => Results.Text(node?.ToJsonString(Relaxed) ?? "null", "application/json; charset=utf-8");
IResult Value(JsonNode? node) => Json(new JsonObject { ["value"] = node });
static string? Str(JsonObject? o, string name) => o?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
static int? Int(JsonObject? o, string name) => o?[name] is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;
static string NewId() => Guid.NewGuid().ToString("N");
static string Now() => DateTime.UtcNow.ToString("o");
static string BaseUrl(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}/";
static string DocUrl(HttpContext ctx, Group g, Doc d) => BaseUrl(ctx) + "sites/" + g.Id + "/" + (d.Folder == null ? "" : d.Folder + "/") + Uri.EscapeDataString(d.Name);

static JsonObject Result(Store store, JsonObject task, int itemVersion, int newVersion, bool withDetails)
{
    var current = task.DeepClone().AsObject();
    current["Version"] = itemVersion;
    var result = new JsonObject { ["CurrentItem"] = current, ["ChangeList"] = new JsonObject { ["ItemVersion"] = newVersion } };
    if (withDetails) result["CurrentDetailsItem"] = store.Details[Str(task, "id")!].DeepClone();
    return result;
}

record Login(string Id, string Token, User User)
{
    public string Digest { get; } = "0x" + Guid.NewGuid().ToString("N").ToUpperInvariant() + "," + DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss -0000");
    public string Started { get; } = DateTime.UtcNow.ToString("o");
}

record User(string Id, string Email, string DisplayName, HashSet<string> Favourites)
{
    public JsonObject ToJson() => new() { ["Id"] = Id, ["ExternalId"] = Id, ["UserId"] = Id, ["ObjectID"] = Id, ["DisplayName"] = DisplayName, ["Email"] = Email };
}

class Doc(string id, string name, string? folder, bool isFolder)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string? Folder { get; } = folder;
    public bool IsFolder { get; } = isFolder;
    public byte[]? Content { get; set; }
}

class Group
{
    public required string Id, DisplayName, Mail;
    public string? PlanId;
    public int PlanVersion = 1;
    public List<string> Members = [], Categories = [];
    public List<JsonObject> Buckets = [];
    public List<Doc> Documents = [];
    public byte[] Photo = Jpeg1x1();

    public JsonObject ToJson() => new() { ["Id"] = Id, ["DisplayName"] = DisplayName, ["MailAddress"] = Mail };

    // a baseline 1x1 grey JPEG: SOI, JFIF, flat quant table, SOF0, one-code DC and AC Huffman tables, SOS, data, EOI
    static byte[] Jpeg1x1() =>
    [
        0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, 0x4A, 0x46, 0x49, 0x46, 0x00, 0x01, 0x01, 0x00, 0x00, 0x01, 0x00, 0x01, 0x00, 0x00,
        0xFF, 0xDB, 0x00, 0x43, 0x00, .. Enumerable.Repeat((byte)1, 64),
        0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x00, 0x01, 0x00, 0x01, 0x01, 0x01, 0x11, 0x00,
        0xFF, 0xC4, 0x00, 0x14, 0x00, 0x01, .. new byte[15], 0x00,
        0xFF, 0xC4, 0x00, 0x14, 0x10, 0x01, .. new byte[15], 0x00,
        0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00, 0x3F, 0xFF, 0xD9
    ];
}

class Store
{
    public Dictionary<string, User> Users = [];
    public List<Group> Groups = [];
    public Dictionary<string, JsonObject> Tasks = [], Details = [];
    public Dictionary<string, List<JsonObject>> Posts = [];
    public Dictionary<string, Login> Logins = [];

    public Store(JsonObject seed)
    {
        foreach (var u in seed["users"]!.AsArray().Cast<JsonObject>())
            Users[S(u, "id")] = new User(S(u, "id"), S(u, "email"), S(u, "displayName"), L(u, "favouriteGroups").ToHashSet());
        foreach (var g in seed["groups"]!.AsArray().Cast<JsonObject>())
        {
            var plan = g["plan"] as JsonObject;
            var group = new Group { Id = S(g, "id"), DisplayName = S(g, "displayName"), Mail = S(g, "mail"), PlanId = plan?["id"]?.GetValue<string>(), Members = L(g, "members"), Categories = plan == null ? [] : L(plan, "categories") };
            while (group.Categories.Count < 6) group.Categories.Add("");
            if (g["photo"] is JsonValue photo) group.Photo = Convert.FromBase64String(photo.GetValue<string>());
            foreach (var b in g["buckets"]?.AsArray().Cast<JsonObject>() ?? [])
            {
                var bucket = b.DeepClone().AsObject();
                bucket["planId"] ??= group.PlanId;
                group.Buckets.Add(bucket);
            }
            foreach (var d in g["documents"]?.AsArray().Cast<JsonObject>() ?? [])
                group.Documents.Add(new Doc(d["id"]?.GetValue<string>() ?? Guid.NewGuid().ToString("N"), S(d, "name"), d["folderId"]?.GetValue<string>(), d["type"]?.GetValue<string>() == "Folder")
                { Content = d["content"] is JsonValue c ? System.Text.Encoding.UTF8.GetBytes(c.GetValue<string>()) : null });
            Groups.Add(group);
        }
        foreach (var t in seed["tasks"]?.AsArray().Cast<JsonObject>() ?? [])
        {
            var task = t.DeepClone().AsObject();
            AddTask(task, t["createdBy"]?.GetValue<string>() ?? Users.Keys.First(), t["id"]?.GetValue<string>());
            foreach (var name in new[] { "createdDateTime", "assignedBy", "assignedDateTime", "completedDateTime" })
                if (t[name] != null) task[name] = t[name]!.DeepClone();
        }
    }

    public IEnumerable<Group> GroupsOf(User user) => Groups.Where(g => g.Members.Contains(user.Id));

    public Group? PlanGroup(User user, string? planId) => GroupsOf(user).FirstOrDefault(g => g.PlanId != null && g.PlanId == planId);

    public void AddTask(JsonObject task, string userId, string? id = null)
    {
        id ??= Guid.NewGuid().ToString("N");
        var now = DateTime.UtcNow.ToString("o");
        task["id"] = id;
        task["Version"] = 1;
        task["createdBy"] = userId;
        task["createdDateTime"] = now;
        if (!string.IsNullOrEmpty(task["assignedTo"]?.ToString()))
        {
            task["assignedBy"] = userId;
            task["assignedDateTime"] = now;
        }
        if (task["percentComplete"]?.ToString() == "3") task["completedDateTime"] ??= now;
        Tasks[id] = task;
        Details[id] = new JsonObject { ["Id"] = id, ["planId"] = task["planId"]?.DeepClone(), ["Notes"] = "", ["Checklist"] = new JsonObject(), ["Attachments"] = new JsonArray() };
    }

    static string S(JsonObject o, string name) => o[name]!.GetValue<string>();
    static List<string> L(JsonObject o, string name) => o[name]?.AsArray().Select(n => n!.GetValue<string>()).ToList() ?? [];
}
