// Stand-in for Ollama, for machines where Ollama and its model cannot be had. It offers only what
// Melbera calls: `pull NAME` records NAME as held, and `serve` answers POST /api/chat on
// 127.0.0.1:11434 with the requested JSON fields, each a sentence built from the snapshot and the
// question in the last user message. It runs no model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace OllamaStandIn
{
    public static class Program
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4000000 };
        static readonly Dictionary<string, string> Labels = new Dictionary<string, string> { { "answer", "Ответ" }, { "hypothesis", "Сценарий" }, { "evidence", "Факты" }, { "confirmation", "Подтверждение" }, { "invalidation", "Отмена" }, { "alternative", "Альтернатива" } };
        /// <summary>
        /// The held names live in OLLAMA_MODELS, as Ollama's models do, else in ~/.ollama.
        /// </summary>
        static readonly string Store = Path.Combine(Environment.GetEnvironmentVariable("OLLAMA_MODELS") is string dir && dir != "" ? dir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ollama"), "held.txt");
        static bool Held(string model) { return File.Exists(Store) && File.ReadAllLines(Store).Contains(model); }

        public static int Main(string[] args)
        {
            // Pull here only appends the name to held.txt and prints success; Ollama downloads the
            // model's layers first, reports progress, and fails for names it cannot find.
            if (args.Length == 2 && args[0] == "pull") { if (!Held(args[1])) { Directory.CreateDirectory(Path.GetDirectoryName(Store)); File.AppendAllText(Store, args[1] + "\n"); } Console.WriteLine("success"); return 0; }
            if (args.Length != 1 || args[0] != "serve") { Console.Error.WriteLine("usage: Ollama pull NAME | Ollama serve"); return 2; }
            // The address is fixed in this stub, whereas Ollama takes it from OLLAMA_HOST when
            // that is set.
            var listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:11434/"); listener.Start();
            Console.WriteLine("Ollama stand-in listening on 127.0.0.1:11434");
            while (true)
            {
                var c = listener.GetContext();
                try { Chat(c); } catch (Exception x) { Reply(c, 400, new { error = x.Message }); }
            }
        }

        static void Chat(HttpListenerContext c)
        {
            if (c.Request.HttpMethod != "POST" || c.Request.Url.AbsolutePath != "/api/chat") { Reply(c, 404, new { error = "404 page not found" }); return; }
            string body; using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            var req = Json.Deserialize<Dictionary<string, object>>(body);
            var model = (string)req["model"];
            if (!Held(model)) { Reply(c, 404, new { error = "model '" + model + "' not found, try pulling it first" }); return; }
            // Melbera's user message is "Снимок: <JSON facts>\nВопрос: <question>".
            var user = ((ArrayList)req["messages"]).Cast<Dictionary<string, object>>().Last(m => (string)m["role"] == "user");
            var text = (string)user["content"]; int split = text.IndexOf("\nВопрос: ");
            var facts = Json.Deserialize<Dictionary<string, object>>(text.Substring("Снимок: ".Length, split - "Снимок: ".Length));
            var question = text.Substring(split + "\nВопрос: ".Length).Trim();
            var ohlcv = facts["ohlcv"] as Dictionary<string, object>; var range = facts["range_test"] as string;
            var seen = ohlcv == null ? "наблюдения «" + facts["notes"] + "»" : string.Format(CultureInfo.InvariantCulture, "закрытие {0}, максимум {1}, минимум {2}", ohlcv["lastClose"], ohlcv["high"], ohlcv["low"]);
            if (range != null) seen += "; " + range.Substring(0, range.IndexOf(". "));
            var fields = ((ArrayList)((Dictionary<string, object>)req["format"])["required"]).Cast<string>();
            var answer = fields.ToDictionary(k => k, k => (Labels.ContainsKey(k) ? Labels[k] : k) + " по «" + question + "» для " + facts["symbol"] + " " + facts["interval"] + ": " + seen + ".");
            // The reply is always a single object with done true, whatever the request's stream
            // field says; Ollama streams newline-delimited chunks unless stream is false.
            Reply(c, 200, new { model, message = new { role = "assistant", content = Json.Serialize(answer) }, done = true });
        }

        static void Reply(HttpListenerContext c, int status, object value)
        {
            var bytes = Encoding.UTF8.GetBytes(Json.Serialize(value));
            c.Response.StatusCode = status; c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.OutputStream.Write(bytes, 0, bytes.Length); c.Response.Close();
        }
    }
}
