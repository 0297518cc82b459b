// Stand-in for the avatar server that ZENDALORNetWorker calls: simple and token modes over HTTP on
// 127.0.0.1:<port>, answering with head / server bundles in the p2a stand-in's format (stubs/p2a_client).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

static class ZendalorServer
{
    // The client's settings: simpleMode_key and tokenMode_serverVersion of GameConfigAsset.json, and
    // ZENDALORNetWorker's sign_key / sign_secret.
    const string SimpleKey = "local", ServerVersion = "1", SignKey = "YOUR_SIGN_KEY", SignSecret = "YOUR_SIGN_SECRET";
    const int TokenLife = 7200, TexSize = 1024, PupCount = 70;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly ConcurrentDictionary<string, DateTime> tokens = new ConcurrentDictionary<string, DateTime>();
    static readonly ConcurrentDictionary<string, Job> jobs = new ConcurrentDictionary<string, Job>();

    class Job { public byte[] bundle; public int polls; }
    class Part { public byte[] data; public string fileName; }
    class Refused : Exception { public readonly int status; public Refused(int status, string text) : base(text) { this.status = status; } }

    static int Main(string[] args)
    {
        if (args.Length != 1 || !int.TryParse(args[0], out int port) || port < 1 || port > 65535)
        {
            Console.Error.WriteLine("usage: ZendalorServer <port>");
            return 2;
        }
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("ZendalorServer listening on http://127.0.0.1:" + port + "/");
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
        }
    }

    static void Serve(HttpListenerContext ctx)
    {
        HttpListenerRequest req = ctx.Request;
        string route = req.HttpMethod + " " + req.Url.AbsolutePath;
        int status = 200;
        byte[] body;
        string type = "application/json";
        try
        {
            switch (route)
            {
                case "POST /simple": body = Simple(Form(req)); type = "application/octet-stream"; break;
                case "GET /token": body = Token(req); break;
                case "POST /upload": body = Upload(req); break;
                case "POST /download": body = Download(req); break;
                default: throw new Refused(404, "not found");
            }
        }
        catch (Exception e)
        {
            status = e is Refused r ? r.status : 500;
            body = Encoding.UTF8.GetBytes(e is Refused ? e.Message : "9");
            type = "text/plain; charset=utf-8";
            if (!(e is Refused)) Console.Error.WriteLine(e);
        }
        Console.WriteLine(route + " -> " + status + " (" + body.Length + " bytes)");
        try
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
        catch (Exception e) when (e is HttpListenerException || e is IOException) { }
    }

    #region Endpoints
    /// <summary>Multipart key, gender, is_q, params, input → the bundle bytes.</summary>
    static byte[] Simple(Dictionary<string, Part> form)
    {
        if (Text(form, "key") != SimpleKey) throw new Refused(403, "invalid key");
        string isQ = Text(form, "is_q");
        if (isQ != "0" && isQ != "1") throw Bad();
        return Build(form, "input", isQ == "1" ? 1 : 0);
    }

    /// <summary>GET ?Key=..&amp;Signature=.. (the client's Sign rule) → {code 2, data {access_token, expirein}}.</summary>
    static byte[] Token(HttpListenerRequest req)
    {
        var q = req.QueryString;
        var pairs = q.AllKeys.Where(k => k != null && k != "Signature").Select(k => new KeyValuePair<string, string>(k, q[k])).ToList();
        pairs.Sort((a, b) => string.Compare(b.Value, a.Value, StringComparison.Ordinal));
        string sign = string.Concat(pairs.Select(p => p.Key + p.Value)) + SignSecret;
        string expected = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(sign))).ToLowerInvariant();
        if (q["Key"] != SignKey || q["Signature"] != expected) throw new Refused(403, "invalid signature");
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        tokens[token] = DateTime.UtcNow.AddSeconds(TokenLife);
        return Json(new { code = 2, message = "success", data = new { access_token = token, expirein = TokenLife } });
    }

    /// <summary>?access_token= with multipart gender, version, params, image → {type, code 2, data {taskid}}.</summary>
    static byte[] Upload(HttpListenerRequest req)
    {
        CheckToken(req);
        Dictionary<string, Part> form = Form(req);
        if (Text(form, "version") != ServerVersion) throw new Refused(400, "bad input");
        string id = Guid.NewGuid().ToString("N");
        jobs[id] = new Job { bundle = Build(form, "image", 1) }; // token mode sends no is_q: the Q head
        return Json(new { type = "upload", code = 2, message = "success", data = new { taskid = id } });
    }

    /// <summary>?access_token= with multipart taskid → {code 1, PROCESSING} on the first poll, then {code 2, data base64}.</summary>
    static byte[] Download(HttpListenerRequest req)
    {
        CheckToken(req);
        string id = Text(Form(req), "taskid");
        if (!jobs.TryGetValue(id, out Job job)) throw new Refused(404, "unknown taskid");
        if (Interlocked.Increment(ref job.polls) == 1) return Json(new { code = 1, message = "PROCESSING", data = "" });
        jobs.TryRemove(id, out _);
        return Json(new { code = 2, message = "success", data = Convert.ToBase64String(job.bundle) });
    }

    static void CheckToken(HttpListenerRequest req)
    {
        string token = req.QueryString["access_token"];
        if (string.IsNullOrEmpty(token) || !tokens.TryGetValue(token, out DateTime until) || until < DateTime.UtcNow)
            throw new Refused(401, "invalid token");
    }
    #endregion

    #region Bundles
    /// <summary>client_type 0: head bundle, 1: server bundle, both from the photo; 3: the uploaded head
    /// bundle with params.face_pup as its coefficients 1.. (coefficient 0 kept).</summary>
    static byte[] Build(Dictionary<string, Part> form, string fileField, int isQ)
    {
        string g = Text(form, "gender");
        if (g != "0" && g != "1") throw Bad();
        byte[] file = FilePart(form, fileField);
        int clientType;
        float[] pup = null;
        try
        {
            using JsonDocument p = JsonDocument.Parse(Text(form, "params"));
            clientType = p.RootElement.GetProperty("client_type").GetInt32();
            if (clientType == 3) pup = p.RootElement.GetProperty("face_pup").EnumerateArray().Select(v => v.GetSingle()).ToArray();
        }
        catch (Exception e) when (e is JsonException || e is KeyNotFoundException || e is InvalidOperationException || e is FormatException)
        {
            throw Bad();
        }
        switch (clientType)
        {
            case 0: return FromPhoto("P2AH", g == "1" ? 1 : 0, isQ, file);
            case 1: return FromPhoto("P2AS", g == "1" ? 1 : 0, isQ, file);
            case 3: return WithFacePup(file, pup);
            default: throw Bad();
        }
    }

    static byte[] FromPhoto(string magic, int gender, int isQ, byte[] photo)
    {
        byte[] tex;
        float[] skin, hair, mouth;
        Image<Rgb24> img;
        try { img = Image.Load<Rgb24>(photo); }
        catch (ImageFormatException) { throw new Refused(400, "1"); }
        using (img)
        {
            img.Mutate(x => x.Resize(new ResizeOptions { Size = new Size(TexSize, TexSize), Mode = ResizeMode.Crop }));
            skin = Mean(img, 0.35f, 0.4f, 0.65f, 0.6f);
            hair = Mean(img, 0.3f, 0.02f, 0.7f, 0.12f);
            mouth = Mean(img, 0.42f, 0.72f, 0.58f, 0.8f);
            var ms = new MemoryStream();
            img.SaveAsJpeg(ms);
            tex = ms.ToArray();
        }
        string info = "{\"task_id\":\"zendalor-" + Guid.NewGuid().ToString("N") + "\",\"gender_given\":" + gender
            + ",\"fov_given\":30.0,\"hair_label\":0,\"beard_label\":0,\"has_glasses\":0,\"shape_glasses\":0,\"rim_glasses\":0,"
            + "\"is_q\":" + isQ + ",\"iris_scale\":1.0,\"base_texture_color\":" + Arr(skin) + ",\"dst_transfer_color\":" + Arr(skin)
            + ",\"color_list_interp_info\":[0.0,0.0,0.0],\"mouth_color\":" + Arr(mouth) + ",\"hair_color\":" + Arr(hair)
            + ",\"brow_area\":[352.0,300.0,320.0,96.0],\"texture_height\":" + TexSize + ",\"texture_width\":" + TexSize
            + ",\"face_pup\":" + Arr(new float[PupCount]) + ",\"id_match_facewarehouse\":" + gender + "}";
        // Placeholder ellipsoid parts as gen_bundles.c writes them; the face a little narrower for women.
        float[] face = gender == 1 ? new[] { 0.072f, 0.1f, 0.086f } : new[] { 0.078f, 0.105f, 0.09f };
        float[] eye = { 0.012f, 0.012f, 0.012f };
        var sections = new List<(string, byte[])>
        {
            ("INFO", Encoding.UTF8.GetBytes(info)),
            ("TEXR", tex),
            ("PART", PartBytes("Face", 5822, new[] { 0f, 0f, 0f }, face)),
            ("PART", PartBytes("Teeth", 512, new[] { 0f, -0.035f, 0.06f }, new[] { 0.025f, 0.008f, 0.015f })),
            ("PART", PartBytes("EyeLeft", 382, new[] { 0.032f, 0.02f, 0.072f }, eye)),
            ("PART", PartBytes("EyeRight", 382, new[] { -0.032f, 0.02f, 0.072f }, eye)),
        };
        return Write(magic, sections);
    }

    static byte[] WithFacePup(byte[] head, float[] coeffs)
    {
        if (coeffs.Length == 0 || coeffs.Length >= PupCount || coeffs.Any(v => !float.IsFinite(v))) throw Bad();
        List<(string tag, byte[] data)> sections = Read(head, "P2AH");
        int i = sections.FindIndex(s => s.tag == "INFO");
        if (i < 0) throw Bad();
        string info = Encoding.UTF8.GetString(sections[i].data);
        Match m = Regex.Match(info, "\"face_pup\"\\s*:\\s*\\[([^\\]]*)\\]");
        if (!m.Success) throw Bad();
        var pup = new float[PupCount];
        string[] old = m.Groups[1].Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (old.Length > 0 && float.TryParse(old[0], NumberStyles.Float, Inv, out float first)) pup[0] = first;
        Array.Copy(coeffs, 0, pup, 1, coeffs.Length);
        info = info.Substring(0, m.Index) + "\"face_pup\":" + Arr(pup) + info.Substring(m.Index + m.Length);
        sections[i] = ("INFO", Encoding.UTF8.GetBytes(info));
        return Write("P2AH", sections);
    }

    /// <summary>Mean RGB over a box given in fractions of the image, sampling every 4th pixel.</summary>
    static float[] Mean(Image<Rgb24> img, float x0, float y0, float x1, float y1)
    {
        double r = 0, g = 0, b = 0;
        int n = 0;
        for (int y = (int)(y0 * img.Height); y < (int)(y1 * img.Height); y += 4)
            for (int x = (int)(x0 * img.Width); x < (int)(x1 * img.Width); x += 4, n++)
            {
                Rgb24 p = img[x, y];
                r += p.R; g += p.G; b += p.B;
            }
        return new[] { (float)Math.Round(r / n), (float)Math.Round(g / n), (float)Math.Round(b / n) };
    }

    /// <summary>A PART payload: V points spread evenly (Fibonacci) over an ellipsoid.</summary>
    static byte[] PartBytes(string name, int vc, float[] c, float[] r)
    {
        var w = new BinaryWriter(new MemoryStream());
        byte[] nb = Encoding.UTF8.GetBytes(name);
        w.Write(nb.Length);
        w.Write(nb);
        w.Write(vc);
        for (int i = 0; i < vc; i++)
        {
            float y = 1 - 2 * (i + 0.5f) / vc, s = MathF.Sqrt(1 - y * y), t = i * 2.39996323f;
            w.Write(c[0] + r[0] * s * MathF.Cos(t));
            w.Write(c[1] + r[1] * y);
            w.Write(c[2] + r[2] * s * MathF.Sin(t));
        }
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    static byte[] Write(string magic, List<(string tag, byte[] data)> sections)
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write(Encoding.ASCII.GetBytes(magic));
        w.Write(1);
        w.Write(sections.Count);
        foreach (var (tag, data) in sections)
        {
            w.Write(Encoding.ASCII.GetBytes(tag));
            w.Write(data.Length);
            w.Write(data);
        }
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    static List<(string tag, byte[] data)> Read(byte[] b, string magic)
    {
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != magic || BitConverter.ToUInt32(b, 4) != 1) throw Bad();
        var list = new List<(string, byte[])>();
        long at = 12;
        for (uint i = 0, n = BitConverter.ToUInt32(b, 8); i < n; i++)
        {
            if (b.Length - at < 8) throw Bad();
            uint size = BitConverter.ToUInt32(b, (int)at + 4);
            if (b.Length - at - 8 < size) throw Bad();
            list.Add((Encoding.ASCII.GetString(b, (int)at, 4), b.AsSpan((int)at + 8, (int)size).ToArray()));
            at += 8 + size;
        }
        return list;
    }

    /// <summary>A JSON array of floats, each written with a '.'.</summary>
    static string Arr(float[] v)
    {
        return "[" + string.Join(",", v.Select(x => x.ToString("0.0######", Inv))) + "]";
    }
    #endregion

    #region Requests
    /// <summary>The multipart/form-data parts by name.</summary>
    static Dictionary<string, Part> Form(HttpListenerRequest req)
    {
        Match bm = Regex.Match(req.ContentType ?? "", "^multipart/form-data;.*boundary=\"?([^\";]+)\"?");
        if (!bm.Success) throw Bad();
        var ms = new MemoryStream();
        req.InputStream.CopyTo(ms);
        byte[] body = ms.ToArray();
        byte[] delim = Encoding.ASCII.GetBytes("\r\n--" + bm.Groups[1].Value);
        var form = new Dictionary<string, Part>();
        if (!body.AsSpan().StartsWith(delim.AsSpan(2))) throw Bad();
        int at = delim.Length - 2;
        while (true)
        {
            if (body.Length - at < 2) throw Bad();
            if (body[at] == '-' && body[at + 1] == '-') return form;
            if (body[at] != '\r' || body[at + 1] != '\n') throw Bad();
            int hs = at + 2, he = body.AsSpan(hs).IndexOf("\r\n\r\n"u8);
            if (he < 0) throw Bad();
            string headers = Encoding.UTF8.GetString(body, hs, he);
            int ds = hs + he + 4, dl = body.AsSpan(ds).IndexOf(delim);
            if (dl < 0) throw Bad();
            Match name = Regex.Match(headers, "[; ]name=\"([^\"]*)\""), file = Regex.Match(headers, "filename=\"([^\"]*)\"");
            if (!name.Success) throw Bad();
            form[name.Groups[1].Value] = new Part { data = body.AsSpan(ds, dl).ToArray(), fileName = file.Success ? file.Groups[1].Value : null };
            at = ds + dl + delim.Length;
        }
    }

    static string Text(Dictionary<string, Part> form, string name)
    {
        if (!form.TryGetValue(name, out Part p) || p.fileName != null) throw Bad();
        return Encoding.UTF8.GetString(p.data);
    }

    static byte[] FilePart(Dictionary<string, Part> form, string name)
    {
        if (!form.TryGetValue(name, out Part p) || p.fileName == null || p.data.Length == 0) throw Bad();
        return p.data;
    }

    static byte[] Json(object o) { return JsonSerializer.SerializeToUtf8Bytes(o); }

    static Refused Bad() { return new Refused(400, "bad input"); }
    #endregion
}
