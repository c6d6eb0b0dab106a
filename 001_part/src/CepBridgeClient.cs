using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

// 桌面版「写入 PS」桥的客户端。
// 桥的端口 + 令牌写在 %LOCALAPPDATA%\EvderexAI\cep_bridge.json 里。
// 本客户端先读这个文件拿到端口与令牌，再 POST /eval 把构造好的脚本交给桥执行，
// 并回返 PS 返回的字符串。全程静默失败：任何环节出问题都返回 null，调用方视作「对话不可用」。
internal static class CepBridgeClient {
    /// <summary>
    /// One client shared by every call; the 125-second timeout is the longest Eval can block.
    /// </summary>
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(125) };
    // 桥 port/token 文件路径的缓存。
    static string _infoPath;

    // 成功时返回 PS 返回的字符串；失败时返回 null。
    public static string Eval(string script) {
        try {
            string infoPath = InfoPath();
            if (infoPath == null || !File.Exists(infoPath)) return null;            // 桥未起 / 端口文件不存在
            string json; try { json = File.ReadAllText(infoPath, Encoding.UTF8); } catch { return null; }
            // Regexes instead of a JSON parser: for {"port": 51234, "token":"abc"} they yield
            // 51234 and abc; the token must be non-empty and quote-free.
            Match pm = Regex.Match(json, @"""port""\s*:\s*(\d+)");
            Match tm = Regex.Match(json, @"""token""\s*:\s*""([^""]+)""");
            if (!pm.Success || !tm.Success) return null;
            // A digit run too large for int throws here, and the outer catch turns that into null.
            int port = int.Parse(pm.Groups[1].Value);
            string token = tm.Groups[1].Value;

            var req = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + port + "/eval");
            req.Headers.Add("X-HSB-Token", token);
            req.Content = new StringContent(script ?? "", Encoding.UTF8, "text/plain");
            // Sync-over-async: the calling thread waits for the whole request.
            HttpResponseMessage r = Http.SendAsync(req).GetAwaiter().GetResult();
            string body = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (r.IsSuccessStatusCode) return body;
            // 403 → 一律 null（调用方视作「对话不可用」即可）。
            if (r.StatusCode == System.Net.HttpStatusCode.Forbidden) return null;
            // Other failure codes return the body with an ERR| prefix, so callers can tell a
            // bridge error from "unavailable" (null).
            return "ERR|CEP 桥执行失败：" + body;
        } catch { return null; }
    }

    static string InfoPath() {
        // Only the path is cached; the file itself is re-read on every Eval, so port or token
        // changes are picked up.
        if (_infoPath != null) return _infoPath;
        string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvderexAI");
        _infoPath = Path.Combine(dataDir, "cep_bridge.json");
        return _infoPath;
    }
}
