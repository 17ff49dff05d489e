// Stand-in of the POPCORN server: the routes of MyApiRequest.RelUrl that the program calls.
// It signs in only the accounts in its own settings ("Accounts" in appsettings.json, on the command
// line, or in the JSON file named by the "AccountsFile" setting), checks the ClientKeySignature
// header as MyApiRequest makes it, and answers with values computed from each request. Uploads are
// kept under "DataDir" and served from /files/. ffmpeg/ffprobe ("Ffmpeg"/"Ffprobe" settings, found
// on PATH by default) make the speech audio and measure uploaded sound.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using QRCoder;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Exceptions;

namespace POPCORN.Server
{
    /// <summary>
    /// Keeps all state in static in-memory dictionaries: sessions by company code and login name,
    /// usage counters, background jobs, and uploaded videos and slides, so all of it is lost when
    /// the server stops. Every /api call first passes one endpoint filter. The filter reads the
    /// form field content as the request's JSON parameters. Except for login and sessions, it also
    /// finds the session by the CompanyCode and LoginName headers and checks the signature. It then
    /// stores the content and the session in HttpContext.Items, where P and S read them. Slow work
    /// runs as a Task.Run job under a fresh guid, and J finds that job only for the account that
    /// started it.
    /// </summary>
    public class Account
    {
        public string CompanyCode { get; set; }
        public string LoginName { get; set; }
        public string Password { get; set; }
        public string UserName { get; set; }
        // AuthResponse flags (use_translation, speech_to_text_available, ...), sent as given.
        public Dictionary<string, int> Rights { get; set; } = new();
        // Monthly maxima: ai_text_char_max, speech_to_text_max_time, document_translation_monthly_max,
        // document_translation_monthly_char_max.
        public Dictionary<string, long> Limits { get; set; } = new();
        public string Key => CompanyCode + "/" + LoginName;
    }

    class Session
    {
        public Account Account;
        public string ApiKey;
        public List<string> OldKeys = new();
        public DateTime LastActivity;
    }

    class Usage
    {
        public double SttHours;
        public long AiChars, DocChars;
        public int DocCount, FunctionCount;
    }

    class Job
    {
        public string Owner;
        public Task<string> Work;
        public int Polls;
        public int Pages;
        public string Url;
        public Dictionary<string, string> Params;
    }

    class Item
    {
        public string Owner, Guid, Name, Description, Url;
        public bool IsPublic;
        public DateTime CreatedAt;
    }

    public static class StubServer
    {
        static readonly ConcurrentDictionary<string, Session> sessions = new();
        static readonly ConcurrentDictionary<string, Usage> usages = new();
        static readonly ConcurrentDictionary<string, Job> jobs = new();
        static readonly ConcurrentDictionary<string, Item> videos = new(), slides = new();

        public static void Main(string[] args) => Build(args).Run();

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var accountsFile = builder.Configuration["AccountsFile"];
            if (!string.IsNullOrEmpty(accountsFile))
            {
                builder.Configuration.AddJsonFile(Path.GetFullPath(accountsFile), optional: false, reloadOnChange: true);
            }
            var app = builder.Build();
            var config = app.Configuration;
            string dataDir = config["DataDir"] ?? Path.Combine(Path.GetTempPath(), "popcorn-stub-server");
            Directory.CreateDirectory(dataDir);

            string Save(IFormFile file, string name)
            {
                var path = Path.Combine(dataDir, name);
                using var stream = File.Create(path);
                file.CopyTo(stream);
                return path;
            }
            string FileUrl(HttpContext ctx, string name) => $"{ctx.Request.Scheme}://{ctx.Request.Host}/files/{name}";
            string Job(HttpContext ctx, Func<string> work, Dictionary<string, string> p = null)
            {
                var guid = System.Guid.NewGuid().ToString("N");
                jobs[guid] = new Job { Owner = S(ctx).Account.Key, Work = Task.Run(work), Params = p };
                return guid;
            }

            app.MapGet("/files/{name}", (string name) =>
            {
                var path = Path.Combine(dataDir, Path.GetFileName(name));
                return File.Exists(path) ? Results.File(path, ContentType(path)) : Results.NotFound();
            });
            // Pages the program opens in the browser as /direct/{api key}?to=<page>, signed in by the key:
            // the speech-to-text dictionary (what dict_convert replaces); other pages by redirect.
            app.MapGet("/direct/{key}", (string key, string to) => !sessions.Values.Any(s => s.ApiKey == key) ? Results.Unauthorized()
                : to.StartsWith("/admin/s2t_dictionaries") ? Results.Content("<table>" + string.Concat(config.GetSection("Dictionary").GetChildren()
                    .Select(e => $"<tr><td>{System.Net.WebUtility.HtmlEncode(e.Key)}</td><td>{System.Net.WebUtility.HtmlEncode(e.Value)}</td></tr>")) + "</table>", "text/html; charset=utf-8")
                : Results.Redirect(to));

            var api = app.MapGroup("/api");
            api.AddEndpointFilter(async (fc, next) =>
            {
                var ctx = fc.HttpContext;
                var content = ctx.Request.HasFormContentType ? (await ctx.Request.ReadFormAsync())["content"].ToString() : "";
                ctx.Items["content"] = content;
                var path = ctx.Request.Path.Value;
                if (path == "/api/login" || path == "/api/sessions")
                {
                    return await next(fc);
                }
                var cc = ctx.Request.Headers["CompanyCode"].ToString();
                var login = ctx.Request.Headers["LoginName"].ToString();
                if (!sessions.TryGetValue(cc + "/" + login, out var session))
                {
                    return Error(1000, "セッションが切れました。再度ログインしてください。");
                }
                var signature = ctx.Request.Headers["ClientKeySignature"].ToString();
                if (Sign(session.ApiKey, path + ctx.Request.Method + content) != signature)
                {
                    // A key retired by a later sign-in of the same account means that session ended.
                    return session.OldKeys.Any(k => Sign(k, path + ctx.Request.Method + content) == signature)
                        ? Error(1000, "別の場所でログインされたため、セッションが切れました。")
                        : Error(1001, "署名が正しくありません。");
                }
                session.LastActivity = DateTime.Now;
                ctx.Items["session"] = session;
                return await next(fc);
            });

            api.MapPost("/sessions", (HttpContext ctx) =>
            {
                var account = FindAccount(config, P(ctx), out _);
                var found = account != null && sessions.TryGetValue(account.Key, out var s) ? s : null;
                return Ok(new { exists = found != null ? 1 : 0, last_activity_at = found?.LastActivity.ToString("yyyy/MM/dd HH:mm:ss") });
            });

            api.MapPost("/login", (HttpContext ctx) =>
            {
                var account = FindAccount(config, P(ctx), out var message);
                if (account == null)
                {
                    return Error(1001, message);
                }
                var session = new Session { Account = account, ApiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLower(), LastActivity = DateTime.Now };
                if (sessions.TryGetValue(account.Key, out var old))
                {
                    session.OldKeys.AddRange(old.OldKeys.Append(old.ApiKey));
                }
                sessions[account.Key] = session;
                var reply = new Dictionary<string, object> { ["result_code"] = 0, ["error_message"] = "", ["api_key"] = session.ApiKey, ["user_name"] = account.UserName ?? account.LoginName };
                // The Google credential RealtimeSTTDialog builds its speech channel from (the speech stand-in sends nothing on it).
                reply["google_json"] = JsonSerializer.Serialize(new { type = "authorized_user", client_id = account.Key, client_secret = Sign(session.ApiKey, "google"), refresh_token = session.ApiKey });
                foreach (var right in account.Rights)
                {
                    reply[right.Key] = right.Value;
                }
                return Results.Json(reply);
            });

            api.MapPost("/logout", (HttpContext ctx) =>
            {
                sessions.TryRemove(S(ctx).Account.Key, out _);
                return Ok(new { });
            });

            api.MapGet("/info", (HttpContext ctx) =>
            {
                var account = S(ctx).Account;
                var usage = U(ctx);
                // An account without this limit in its settings gets the fixed default here. The
                // used counts start at zero with each server start and no month resets them. Of
                // these limits, only ai_text_char_max is checked before work is taken.
                long Limit(string name, long value) => account.Limits.TryGetValue(name, out var v) ? v : value;
                return Ok(new
                {
                    speech_to_text_max_time = Limit("speech_to_text_max_time", 10),
                    speech_to_text_used_time = usage.SttHours,
                    ai_text_char_max = Limit("ai_text_char_max", 100000),
                    ai_text_char_used = usage.AiChars,
                    document_translation_monthly_max = Limit("document_translation_monthly_max", 20),
                    document_translation_used_cnt = usage.DocCount,
                    document_translation_monthly_char_max = Limit("document_translation_monthly_char_max", 100000),
                    document_translation_used_char_cnt = usage.DocChars,
                    env = new Dictionary<string, string> { ["TEXTTO_REALTIME_AUDIO_API_DISABLE"] = config["RealtimeAudioApiDisable"] ?? "false" },
                });
            });

            // Speech: an mp3 whose length follows the text (0.1 s a character at speed 1), in the
            // sound format of the voice's engine: Azure (...Neural) 48 kHz stereo, SpeechCloud
            // (...DNN) 22,050 Hz mono, Google 24 kHz mono.
            api.MapPost("/voices/speech", (HttpContext ctx) =>
            {
                var p = P(ctx);
                var text = p.GetValueOrDefault("text") ?? "";
                if (p.GetValueOrDefault("use_ssml") == "1")
                {
                    text = Regex.Replace(text, "<[^>]*>", "");
                }
                var speed = double.TryParse(p.GetValueOrDefault("speed"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0 ? v : 1;
                // A 440 Hz sine tone stands in for the voice. For example, 20 characters at speed
                // 2 last max(0.5, 20 × 0.1 / 2) = 1 s. Empty text still gives 0.5 s, and a speed
                // that is missing, unparsable or not above zero counts as 1.
                var seconds = Math.Max(0.5, text.Trim().Length * 0.1 / speed);
                var voice = p.GetValueOrDefault("name") ?? "";
                var (rate, channels) = voice.EndsWith("Neural") ? (48000, 2) : voice.EndsWith("DNN") ? (22050, 1) : (24000, 1);
                var name = System.Guid.NewGuid().ToString("N") + ".mp3";
                Run(config["Ffmpeg"] ?? "ffmpeg", $"-y -f lavfi -i sine=frequency=440:sample_rate={rate}:duration={seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)} -ac {channels} -b:a 48k \"{Path.Combine(dataDir, name)}\"");
                return Ok(new { url = FileUrl(ctx, name) });
            });

            // Translation marks the text with the target language.
            api.MapPost("/translations/text", (HttpContext ctx) =>
            {
                var p = P(ctx);
                var translated = Mark(p.GetValueOrDefault("target_lang"), p.GetValueOrDefault("text"));
                U(ctx).DocChars += (p.GetValueOrDefault("text") ?? "").Length;
                return Ok(new { translated_json = JsonSerializer.Serialize(new { translations = new[] { new { text = translated } } }) });
            });
            api.MapPost("/translations/ai_multi", (HttpContext ctx) =>
            {
                var p = P(ctx);
                return Ok(new { guid = Job(ctx, () => Mark(p.GetValueOrDefault("target_lang"), p.GetValueOrDefault("text"))) });
            });
            api.MapPost("/translations/document_upload", (HttpContext ctx) =>
            {
                var p = P(ctx);
                var file = ctx.Request.Form.Files[0];
                var guid = System.Guid.NewGuid().ToString("N");
                var name = guid + Path.GetExtension(file.FileName);
                var source = Save(file, "src_" + name);
                var usage = U(ctx);
                usage.DocCount++;
                jobs[guid] = new Job
                {
                    Owner = S(ctx).Account.Key,
                    Url = FileUrl(ctx, name),
                    Work = Task.Run(() =>
                    {
                        var dest = Path.Combine(dataDir, name);
                        // Only a .txt document is marked and counted as characters. Any other kind
                        // is copied unchanged, so its download is the uploaded file itself.
                        if (Path.GetExtension(name).ToLower() == ".txt")
                        {
                            var text = File.ReadAllText(source);
                            usage.DocChars += text.Length;
                            File.WriteAllText(dest, Mark(p.GetValueOrDefault("target_lang"), text));
                        }
                        else
                        {
                            File.Copy(source, dest, true);
                        }
                        return dest;
                    }),
                };
                return Ok(new { document_guid = guid });
            });
            api.MapGet("/translations/{guid}/document_status", (HttpContext ctx, string guid) =>
            {
                var job = J(ctx, guid);
                if (job == null) return Error(2000, "not found: " + guid);
                var status = !job.Work.IsCompleted ? "translating" : job.Work.IsFaulted ? "error" : "done";
                return Ok(new { translation_status = status, seconds_remaining = job.Work.IsCompleted ? 0 : 1 });
            });
            api.MapGet("/translations/{guid}/document_download", (HttpContext ctx, string guid) =>
            {
                var job = J(ctx, guid);
                return job == null ? Error(2000, "not found: " + guid) : Ok(new { url = job.Url });
            });
            api.MapPost("/translations/document_end", (HttpContext ctx) => Ok(new { }));

            // pptx to HTML5: the upload answers "uploaded"; polls answer "converting" until the zip
            // made from the upload is ready, then "finished" with its url.
            api.MapPost("/conversions/pptx_to_html5", (HttpContext ctx) =>
            {
                var p = P(ctx);
                var uuid = p.GetValueOrDefault("uuid") ?? "";
                if (ctx.Request.Form.Files.Count > 0)
                {
                    var source = Save(ctx.Request.Form.Files[0], uuid + ".pptx");
                    var name = uuid + ".html.zip";
                    jobs[uuid] = new Job { Owner = S(ctx).Account.Key, Url = FileUrl(ctx, name), Work = Task.Run(() => MakeHtmlZip(source, Path.Combine(dataDir, name), p.GetValueOrDefault("file_name"), p.GetValueOrDefault("notes") == "1")) };
                    return Ok(new { status = "uploaded", message = "" });
                }
                var job = J(ctx, uuid);
                if (job == null) return Ok(new { status = "error", message = "unknown uuid " + uuid });
                // Polls++ == 0 makes the first poll answer converting even when the zip is already
                // made, so a caller needs at least two polls to see finished.
                if (job.Polls++ == 0 || !job.Work.IsCompleted) return Ok(new { status = "converting", message = "" });
                if (job.Work.IsFaulted) return Ok(new { status = "error", message = job.Work.Exception.InnerException.Message });
                return Ok(new { status = "finished", message = "", url = job.Url });
            });

            // Speech to text: the text is computed from the sound's length.
            api.MapPost("/speech_to_texts/upload", (HttpContext ctx) =>
            {
                var p = P(ctx);
                var path = Save(ctx.Request.Form.Files[0], System.Guid.NewGuid().ToString("N") + Path.GetExtension(ctx.Request.Form.Files[0].FileName));
                return Ok(new { sound_guid = Job(ctx, () => Transcribe(config, path, p), p) });
            });
            api.MapPost("/speech_to_texts/upload_for_gemini", (HttpContext ctx) =>
            {
                var p = P(ctx);
                var path = Save(ctx.Request.Form.Files[0], System.Guid.NewGuid().ToString("N") + Path.GetExtension(ctx.Request.Form.Files[0].FileName));
                return Ok(new
                {
                    sound_guid = Job(ctx, () =>
                    {
                        var text = Transcribe(config, path, p);
                        return p.GetValueOrDefault("enable_diarization") == "1"
                            ? JsonSerializer.Serialize(Speakers(text, p).Select(w => new { speaker = "Speaker" + w.Item1, text = w.Item2 }))
                            : text;
                    }),
                });
            });
            api.MapGet("/speech_to_texts/{guid}/result", (HttpContext ctx, string guid) =>
            {
                var job = J(ctx, guid);
                if (job == null) return Error(2000, "not found: " + guid);
                if (!job.Work.IsCompleted) return Ok(new { start_at = "", finished = 0, results = new string[0], api_error_message = "" });
                if (job.Work.IsFaulted) return Ok(new { finished = 1, results = new string[0], api_error_message = job.Work.Exception.InnerException.Message });
                return job.Params.GetValueOrDefault("enable_diarization") == "1"
                    ? Ok(new { finished = 1, results = new[] { Speakers(job.Work.Result, job.Params).Select(w => new { speaker_tag = w.Item1, word = w.Item2 }).ToArray() } })
                    : Ok(new { finished = 1, results = new[] { job.Work.Result } });
            });
            api.MapPost("/speech_to_texts/dict_convert", (HttpContext ctx) =>
            {
                var text = P(ctx).GetValueOrDefault("text") ?? "";
                foreach (var entry in config.GetSection("Dictionary").GetChildren())
                {
                    text = text.Replace(entry.Key, entry.Value);
                }
                return Ok(new { result_text = text });
            });
            api.MapGet("/speech_to_texts/azure_key", (HttpContext ctx) =>
                Ok(new { guid = System.Guid.NewGuid().ToString(), private_key = Sign(S(ctx).ApiKey, "azure") + "," + (config["AzureRegion"] ?? "japaneast") }));
            api.MapPost("/speech_to_texts/azure_speech_usage", (HttpContext ctx) =>
            {
                U(ctx).SttHours += double.TryParse(P(ctx).GetValueOrDefault("hours"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var h) ? h : 0;
                return Ok(new { });
            });
            api.MapPost("/speech_to_texts/realtime_start", (HttpContext ctx) => Ok(new { stt_guid = System.Guid.NewGuid().ToString("N") }));
            api.MapPost("/speech_to_texts/realtime_usage", (HttpContext ctx) =>
            {
                U(ctx).SttHours += (int.TryParse(P(ctx).GetValueOrDefault("seconds"), out var s) ? s : 0) / 3600.0;
                return Ok(new { });
            });
            api.MapPost("/function_usages/used", (HttpContext ctx) =>
            {
                U(ctx).FunctionCount++;
                return Ok(new { });
            });

            // Videos and HTML slides are stored and listed back with their urls.
            api.MapPost("/videos/upload", (HttpContext ctx) =>
            {
                var p = P(ctx);
                var guid = p.GetValueOrDefault("guid") ?? System.Guid.NewGuid().ToString("N");
                var file = ctx.Request.Form.Files[0];
                Save(file, guid + Path.GetExtension(file.FileName));
                videos[guid] = new Item { Owner = S(ctx).Account.CompanyCode, Guid = guid, Name = p.GetValueOrDefault("title"), Description = p.GetValueOrDefault("description"), IsPublic = p.GetValueOrDefault("public") == "1", Url = "/files/" + guid + Path.GetExtension(file.FileName), CreatedAt = DateTime.Now };
                return Ok(new { });
            });
            api.MapPost("/videos/{guid}/video_texts/upload", (HttpContext ctx, string guid) =>
            {
                if (!videos.ContainsKey(guid)) return Error(2000, "not found: " + guid);
                Save(ctx.Request.Form.Files[0], guid + "_" + (P(ctx).GetValueOrDefault("label") ?? "") + ".vtt");
                return Ok(new { });
            });
            api.MapGet("/videos", (HttpContext ctx) =>
                Ok(new { videos = videos.Values.Where(v => v.Owner == S(ctx).Account.CompanyCode).OrderBy(v => v.CreatedAt).Select(v => new { guid = v.Guid, name = v.Name, url = v.Url }) }));
            api.MapGet("/videos/{guid}/qr_image", (HttpContext ctx, string guid) =>
                videos.TryGetValue(guid, out var v) ? Qr(ctx, v.Url) : Error(2000, "not found: " + guid));
            api.MapPost("/html_slides/{guid}", (HttpContext ctx, string guid) =>
            {
                var p = P(ctx);
                Save(ctx.Request.Form.Files[0], guid + ".zip");
                slides[guid] = new Item { Owner = S(ctx).Account.CompanyCode, Guid = guid, Name = p.GetValueOrDefault("title"), Description = p.GetValueOrDefault("description"), IsPublic = p.GetValueOrDefault("public") == "1", Url = "/files/" + guid + ".zip", CreatedAt = DateTime.Now };
                return Ok(new { });
            });
            api.MapGet("/html_slides", (HttpContext ctx) =>
            {
                var s = S(ctx);
                return Ok(new
                {
                    html_slides = slides.Values.Where(v => v.Owner == s.Account.CompanyCode).OrderBy(v => v.CreatedAt).Select(v => new
                    {
                        guid = v.Guid, name = v.Name, description = v.Description, suspended = v.IsPublic ? 0 : 1, thumb_url = "", url = v.Url,
                        start_at = v.CreatedAt.ToString("yyyy/MM/dd HH:mm:ss"), end_at = "NULL", created_at = v.CreatedAt, updated_at = v.CreatedAt,
                        creator_login_name = s.Account.LoginName, creator_name = s.Account.UserName, updater_login_name = s.Account.LoginName, updater_name = s.Account.UserName, tags = new string[0],
                    }),
                });
            });
            api.MapGet("/html_slides/{guid}/qr_image", (HttpContext ctx, string guid) =>
                slides.TryGetValue(guid, out var v) ? Qr(ctx, v.Url) : Error(2000, "not found: " + guid));

            // AI text jobs: background jobs whose results are made from the input text.
            void AiRoute(string route, Func<Dictionary<string, string>, string> make) => api.MapPost("/ai_texts/" + route, (HttpContext ctx) =>
            {
                var p = P(ctx);
                var text = p["text"] = p.GetValueOrDefault("text") ?? "";
                var usage = U(ctx);
                var max = S(ctx).Account.Limits.TryGetValue("ai_text_char_max", out var m) ? m : 100000;
                if (usage.AiChars + text.Length > max) return Error(4000, "AI text character limit exceeded.");
                usage.AiChars += text.Length;
                return Ok(new { guid = Job(ctx, () => make(p)) });
            });
            AiRoute("summarize", p =>
            {
                var summary = "";
                // Sentences are taken whole while the summary stays within count characters (200
                // by default), but the first is always taken. With sentences of 120 and 100
                // characters the summary is the first alone, since 120 + 100 > 200. Sentences are
                // joined with no space between them.
                foreach (var sentence in Sentences(p["text"]).TakeWhile(x => summary == "" || summary.Length + x.Length <= N(p, "count", 200)))
                {
                    summary += sentence;
                }
                return summary;
            });
            AiRoute("proofread", p => string.Join("\n", p["text"].Split('\n').Select(l => Regex.Replace(l.Trim(), @"[ \t\u3000]+", " "))));
            AiRoute("bullet_points", p => string.Join("\n", Sentences(p["text"]).Take(N(p, "count", 5)).Select(s => "・" + s)));
            AiRoute("pick_q_and_a", p => string.Join("\n", Sentences(p["text"]).Where(s => s.EndsWith("?") || s.EndsWith("？")).Select(s => "Q: " + s)));
            AiRoute("make_q_and_a", p => string.Join("\n\n", Sentences(p["text"]).Select((s, i) => $"Q{i + 1}: {s.TrimEnd('.', '。')}?\nA{i + 1}: {s}")));
            AiRoute("make_quiz", p =>
            {
                var sentences = Sentences(p["text"]);
                // Sentences are reused in turn by index modulo their count. With 2 sentences,
                // question 2 shows sentence 1, and its choices A to D show sentences 1, 0, 1, 0.
                // Sentences never returns an empty list, so the modulo never divides by zero.
                return string.Join("\n\n", Enumerable.Range(0, N(p, "question_count", 3)).Select(i =>
                    $"Q{i + 1} ({p.GetValueOrDefault("question_format")}, {p.GetValueOrDefault("difficulty")}): {sentences[i % sentences.Count]}\n" +
                    string.Join("\n", Enumerable.Range(0, N(p, "choice_count", 4)).Select(c => $"{(char)('A' + c)}. {sentences[(i + c) % sentences.Count]}"))));
            });
            api.MapGet("/background_texts/{guid}", (HttpContext ctx, string guid) =>
            {
                var job = J(ctx, guid);
                if (job == null) return Error(2000, "not found: " + guid);
                if (!job.Work.IsCompleted) return Ok(new { status = "running" });
                if (job.Work.IsFaulted) return Error(0, job.Work.Exception.InnerException.Message, new { status = "error" });
                return Ok(new { status = "success", result = job.Work.Result });
            });

            // Image and PDF to text.
            api.MapPost("/image_to_texts/upload", (HttpContext ctx) =>
            {
                var p = P(ctx);
                var file = ctx.Request.Form.Files[0];
                var path = Save(file, System.Guid.NewGuid().ToString("N") + Path.GetExtension(file.FileName));
                return Ok(new { guid = Job(ctx, () => DescribeImage(path, file.FileName, p)) });
            });
            api.MapPost("/pdf_to_texts/convert", (HttpContext ctx) =>
            {
                var p = P(ctx);
                var (passwordResult, texts) = ReadPdf(ReadUpload(ctx), p.GetValueOrDefault("pdf_password"));
                return Ok(new { password_result = passwordResult, text = passwordResult == 0 ? string.Join("\n", texts) : "" });
            });
            api.MapPost("/pdf_to_texts/image_convert", (HttpContext ctx) =>
            {
                var p = P(ctx);
                var (passwordResult, texts) = ReadPdf(ReadUpload(ctx), p.GetValueOrDefault("pdf_password"));
                if (passwordResult != 0) return Ok(new { password_result = passwordResult });
                var guid = Job(ctx, () => string.Join("\n", texts));
                jobs[guid].Pages = Math.Max(1, texts.Count);
                return Ok(new { password_result = 0, guid });
            });
            // Each poll reads one more page until all pages are done.
            api.MapGet("/pdf_to_texts/image_status/{guid}", (HttpContext ctx, string guid) =>
            {
                var job = J(ctx, guid);
                if (job == null) return Error(2000, "not found: " + guid);
                var page = ++job.Polls;
                // Each poll advances one page, whatever the job's real progress. With 3 pages,
                // polls 1 to 3 answer running at pages 1, 2 and 3, and poll 4 gives the result
                // once the job is complete.
                if (page <= job.Pages || !job.Work.IsCompleted) return Ok(new { status = "running", current_page = Math.Min(page, job.Pages), max_page = job.Pages });
                if (job.Work.IsFaulted) return Error(0, job.Work.Exception.InnerException.Message, new { status = "error" });
                return Ok(new { status = "success", current_page = job.Pages, max_page = job.Pages, result = job.Work.Result });
            });

            return app;
        }

        static Session S(HttpContext ctx) => (Session)ctx.Items["session"];
        static Usage U(HttpContext ctx) => usages.GetOrAdd(S(ctx).Account.Key, _ => new Usage());
        static Job J(HttpContext ctx, string guid) => jobs.TryGetValue(guid, out var job) && job.Owner == S(ctx).Account.Key ? job : null;
        static Dictionary<string, string> P(HttpContext ctx)
        {
            var content = (string)ctx.Items["content"];
            return string.IsNullOrEmpty(content) ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(content) ?? new();
        }
        static int N(Dictionary<string, string> p, string name, int value) => int.TryParse(p.GetValueOrDefault(name), out var n) && n > 0 ? n : value;

        static string Sign(string apiKey, string text)
        {
            using var hmac = new HMACSHA256(Convert.FromHexString(apiKey));
            return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLower();
        }

        static IResult Ok(object fields) => Error(0, "", fields);
        static IResult Error(int code, string message, object fields = null)
        {
            var reply = new Dictionary<string, object> { ["result_code"] = code, ["error_message"] = message };
            foreach (var property in fields?.GetType().GetProperties() ?? [])
            {
                reply[property.Name] = property.GetValue(fields);
            }
            return Results.Json(reply);
        }

        static Account FindAccount(IConfiguration config, Dictionary<string, string> p, out string message)
        {
            var cc = p.GetValueOrDefault("company_code");
            var login = p.GetValueOrDefault("login_name");
            var password = p.GetValueOrDefault("password");
            message = string.IsNullOrEmpty(cc) ? "会社コードを入力してください。"
                : string.IsNullOrEmpty(login) ? "IDを入力してください。"
                : string.IsNullOrEmpty(password) ? "パスワードを入力してください。"
                : "会社コード、ID、パスワードのいずれかが正しくありません。";
            var accounts = config.GetSection("Accounts").Get<List<Account>>() ?? new();
            return accounts.FirstOrDefault(a => a.CompanyCode == cc && a.LoginName == login && a.Password == password && !string.IsNullOrEmpty(password));
        }

        static string Mark(string lang, string text) => $"[{lang}] {text}";

        static List<string> Sentences(string text)
        {
            var list = Regex.Matches(text ?? "", @"[^.!?。！？\n]+[.!?。！？]?").Select(m => m.Value.Trim()).Where(s => s != "").ToList();
            return list.Count > 0 ? list : new List<string> { "" };
        }

        static IResult Qr(HttpContext ctx, string url) =>
            Results.Bytes(PngByteQRCodeHelper.GetQRCode($"{ctx.Request.Scheme}://{ctx.Request.Host}{url}", QRCodeGenerator.ECCLevel.M, 10), "image/png");

        static string ContentType(string path) => Path.GetExtension(path).ToLower() switch
        {
            ".mp3" => "audio/mpeg", ".mp4" => "video/mp4", ".zip" => "application/zip", ".png" => "image/png", ".txt" or ".vtt" => "text/plain; charset=utf-8",
            _ => "application/octet-stream",
        };

        static string Run(string exe, string arguments)
        {
            var info = new ProcessStartInfo(exe, arguments) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using var process = Process.Start(info);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new Exception(exe + " failed: " + error.Result);
            return output;
        }

        static string Transcribe(IConfiguration config, string path, Dictionary<string, string> p)
        {
            // No recognition takes place: the text is the language mark and the sound's length
            // from ffprobe, e.g. "[ja] 12.3 s" for a 12.34 s file. A file ffprobe cannot read
            // makes Run throw, which faults the job and reaches the caller as api_error_message.
            var duration = double.Parse(Run(config["Ffprobe"] ?? "ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{path}\"").Trim(), System.Globalization.CultureInfo.InvariantCulture);
            return $"[{p.GetValueOrDefault("language")}] {duration.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} s";
        }

        static List<(int, string)> Speakers(string text, Dictionary<string, string> p)
        {
            // Words are the space-separated parts of the text, given speakers 1 to speaker_count
            // in turn. "[ja] 12.3 s" with the default 2 speakers gives (1, "[ja]"), (2, "12.3"),
            // (1, "s").
            var words = text.Split(' ');
            var count = N(p, "speaker_count", 2);
            return words.Select((w, i) => (i % count + 1, w)).ToList();
        }

        static string DescribeImage(string path, string fileName, Dictionary<string, string> p)
        {
            var bytes = File.ReadAllBytes(path);
            // Nothing is read from the image. The result is the language mark, the file name, the
            // width×height when the upload has a PNG header (big-endian integers at offsets 16 and
            // 20), and the byte count.
            var size = bytes.Length > 24 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G'
                ? $" {(bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19]}x{(bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23]}"
                : "";
            return $"[{p.GetValueOrDefault("language")}] {fileName}{size} {bytes.Length} bytes";
        }

        static byte[] ReadUpload(HttpContext ctx)
        {
            using var stream = new MemoryStream();
            ctx.Request.Form.Files[0].CopyTo(stream);
            return stream.ToArray();
        }

        // The password result, with the text of each page when it is 0: 0 readable with the password
        // given (none for a plain PDF), 1 encrypted and no password given, 2 a wrong password.
        static (int PasswordResult, List<string> Texts) ReadPdf(byte[] pdf, string password)
        {
            try
            {
                using var document = PdfDocument.Open(pdf, new ParsingOptions { Password = password ?? "" });
                return (0, document.GetPages().Select(page => page.Text).ToList());
            }
            catch (PdfDocumentEncryptedException)
            {
                return (string.IsNullOrEmpty(password) ? 1 : 2, null);
            }
        }

        // An HTML5 page per slide of the uploaded deck, with its notes when asked for.
        static string MakeHtmlZip(string pptx, string zipPath, string title, bool notes)
        {
            using var deck = ZipFile.OpenRead(pptx);
            var slideNames = deck.Entries.Select(e => Regex.Match(e.FullName, @"^ppt/slides/slide(\d+)\.xml$")).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).OrderBy(n => n).ToList();
            string Text(string entry)
            {
                var e = deck.GetEntry(entry);
                if (e == null) return "";
                using var reader = new StreamReader(e.Open());
                // Only the text runs (a:t elements) of a slide or notes part are kept, joined by
                // spaces and HTML-encoded. Pictures, layout and formatting are dropped.
                return System.Net.WebUtility.HtmlEncode(string.Join(" ", Regex.Matches(reader.ReadToEnd(), @"<a:t>([^<]*)</a:t>").Select(m => System.Net.WebUtility.HtmlDecode(m.Groups[1].Value))));
            }
            var html = new StringBuilder($"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{System.Net.WebUtility.HtmlEncode(title)}</title></head><body>\n");
            foreach (var n in slideNames)
            {
                html.Append($"<section id=\"slide{n}\"><p>{Text($"ppt/slides/slide{n}.xml")}</p>");
                if (notes) html.Append($"<aside>{Text($"ppt/notesSlides/notesSlide{n}.xml")}</aside>");
                html.Append("</section>\n");
            }
            html.Append("</body></html>\n");
            File.Delete(zipPath);
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            using (var writer = new StreamWriter(zip.CreateEntry("index.html").Open()))
            {
                writer.Write(html.ToString());
            }
            return zipPath;
        }
    }
}
