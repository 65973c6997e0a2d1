/*
 * Builds a WPF window around a chart context (source, symbol, interval, notes and candle bars)
 * filled from the clipboard, a CSV file or typed fields, then sends it with a question to the
 * local model through Analysis. The instance fields ctx, chat, last, token and pro are the shared
 * state. Changed resets the conversation whenever the context fields are edited. A device key is
 * verified against a Supabase RPC, and only then stored per Windows user, to decide between the
 * Base and Pro plans. Pro gates export of the transcript.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.Win32;

namespace Melbera
{
    public sealed class Desktop
    {
        /// <summary>
        /// Static and shared by every plan check; the 12 second timeout turns a stalled Supabase
        /// call into an exception that the calling button reports.
        /// </summary>
        static readonly HttpClient cloud = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        readonly Window w;
        readonly string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelberaCompanion");
        readonly List<ChatMessage> chat = new List<ChatMessage>();
        /// <summary>
        /// Starts with an empty bar list so Changed can read bars.Count before anything is
        /// imported.
        /// </summary>
        ChartContext ctx = new ChartContext { kind = "melbera.context.v1", bars = new List<Bar>() };
        Settings cfg;
        /// <summary>
        /// An empty token means no bound profile, so RefreshPlan skips the network; an empty last
        /// blocks Export.
        /// </summary>
        string device, token = "", last = "";
        /// <summary>
        /// setting is true while Paste fills the controls, so their change handlers do not wipe the
        /// pasted context; pro is written only by Apply.
        /// </summary>
        bool setting, pro;

        /// <summary>
        /// An unknown resource name yields a null stream, which the StreamReader constructor
        /// rejects with an exception.
        /// </summary>
        static string Resource(string name)
        {
            using (var s = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(name)))
                return s.ReadToEnd();
        }
        T Get<T>(string name) where T : class { return (T)w.FindName(name); }
        TextBox Box(string n) { return Get<TextBox>(n); }
        void Say(string txt) { Get<TextBlock>("Status").Text = txt; }
        /// <summary>
        /// Disables the button while its task runs so a second click cannot start an overlapping
        /// run; any failure becomes the status text and the button is re-enabled in finally.
        /// </summary>
        void Bind(string n, Func<Task> fn)
        {
            var b = Get<Button>(n);
            b.Click += async (s, e) =>
            {
                b.IsEnabled = false;
                try { await fn(); }
                catch (Exception x) { Say(x.GetBaseException().Message); }
                finally { b.IsEnabled = true; }
            };
        }
        string KeyPath { get { return Path.Combine(dir, "session.bin"); } }

        public Desktop()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            w = (Window)XamlReader.Parse(Resource("Main.xaml"));
            string cfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.js");
            // A config.js beside the executable overrides the embedded copy.
            string raw = File.Exists(cfgPath) ? File.ReadAllText(cfgPath) : Resource("config.js");
            // Keeps the text from the first { to the last }, so a script wrapper is dropped: for
            // x={"a":1}; begin is 2, end is 8 and the length 7 gives {"a":1}. With no braces
            // Substring throws and Main shows the message.
            int cfgBegin = raw.IndexOf('{');
            int cfgEnd = raw.LastIndexOf('}');
            string cfgJson = raw.Substring(cfgBegin, cfgEnd - cfgBegin + 1);
            cfg = Analysis.Json.Deserialize<Settings>(cfgJson);
            Directory.CreateDirectory(dir);
            string deviceFile = Path.Combine(dir, "device.txt");
            // The GUID is created once and then reused on every run.
            if (!File.Exists(deviceFile)) File.WriteAllText(deviceFile, Guid.NewGuid().ToString());
            device = File.ReadAllText(deviceFile).Trim();
            Box("Device").Text = device;
            // DPAPI with CurrentUser scope only decrypts for the same Windows user; on failure
            // token stays empty and the plan stays Base.
            try
            {
                if (File.Exists(KeyPath))
                    token = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(KeyPath), null, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException)
            {
                Say("Ключ недоступен. Привяжите профиль повторно.");
            }

            var source = Get<ComboBox>("Source");
            source.ItemsSource = new[] { "TradingView", "Binance Spot", "Другая площадка" };
            source.SelectedIndex = 0;
            // Source, symbol and interval edits drop the imported bars because they described the
            // old instrument; notes edits keep the bars but still reset the chat.
            source.SelectionChanged += (s, e) => Changed(true);
            Box("Symbol").TextChanged += (s, e) => Changed(true);
            Box("Interval").TextChanged += (s, e) => Changed(true);
            Box("Notes").TextChanged += (s, e) => Changed(false);
            Get<CheckBox>("Pin").Click += (s, e) => w.Topmost = Get<CheckBox>("Pin").IsChecked == true;
            Bind("Paste", () =>
            {
                var next = Analysis.ParseClipboard(Clipboard.GetText());
                // An unknown source is rejected before any state changes, so the previous context
                // survives.
                if (!((string[])source.ItemsSource).Contains(next.source)) throw new InvalidDataException("Неизвестная площадка.");
                setting = true;
                try
                {
                    ctx = next;
                    source.SelectedItem = ctx.source;
                    Box("Symbol").Text = ctx.symbol;
                    Box("Interval").Text = ctx.interval;
                    Box("Notes").Text = ctx.notes;
                }
                finally { setting = false; }
                // Called after setting is cleared so the chat and summary reset once, keeping the
                // pasted bars.
                Changed(false);
                Say("Контекст вкладки принят.");
                return Task.FromResult(0);
            });
            Bind("Import", () =>
            {
                // CSV is values only, so the user must identify the instrument and interval.
                if (string.IsNullOrWhiteSpace(Box("Symbol").Text)) throw new InvalidDataException("Укажите инструмент вашего CSV и его интервал.");
                var dlg = new OpenFileDialog { Filter = "CSV (*.csv)|*.csv" };
                if (dlg.ShowDialog(w) == true)
                {
                    // Validate runs on the new object before ctx is replaced, so a bad CSV leaves
                    // the previous context in place.
                    var next = Input();
                    next.bars = Analysis.ReadCsv(dlg.FileName);
                    next.capturedAt = DateTimeOffset.UtcNow.ToString("o");
                    next.Validate();
                    ctx = next; Changed(false); Say("Импортирован " + Path.GetFileName(dlg.FileName) + ".");
                }
                return Task.FromResult(0);
            });
            Bind("Profile", () =>
            {
                var u = new UriBuilder(cfg.siteUrl);
                // Only https, or plain http to a loopback host, is opened in the browser.
                if (u.Scheme != "https" && !(u.Scheme == "http" && u.Uri.IsLoopback)) throw new InvalidDataException("Проверьте адрес сайта.");
                u.Query = "device=" + Uri.EscapeDataString(device);
                u.Fragment = "account";
                Process.Start(new ProcessStartInfo(u.Uri.AbsoluteUri) { UseShellExecute = true });
                Say(u.Uri.IsLoopback ? "Для локального кабинета запустите Start-site.cmd из комплекта сайта." : "Кабинет открыт в браузере.");
                return Task.FromResult(0);
            });
            Bind("Activate", async () =>
            {
                var candidate = Get<PasswordBox>("Token").Password.Trim();
                // The key is checked remotely before it is written, so a rejected key is never
                // stored and the old token is kept.
                if (candidate.Length != 64) throw new InvalidDataException("Вставьте ключ, полученный на сайте.");
                var p = await Check(candidate);
                File.WriteAllBytes(KeyPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(candidate), null, DataProtectionScope.CurrentUser));
                token = candidate; Apply(p); Get<PasswordBox>("Token").Clear(); Say("Профиль привязан.");
            });
            Bind("Install", async () =>
            {
                Say("Загрузка финансовой модели через Ollama…");
                // The model download can take a long time; run it off the UI thread.
                await Task.Run(() =>
                {
                    // The pull runs hidden and WaitForExit blocks a pool thread; a nonzero exit
                    // code becomes an IOException that Bind shows.
                    using (var p = Process.Start(new ProcessStartInfo("ollama", "pull " + Analysis.Model)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }))
                    {
                        p.WaitForExit();
                        if (p.ExitCode != 0) throw new IOException("Проверьте установку и доступность Ollama.");
                    }
                });
                Say("Финансовая модель готова.");
            });
            Bind("Ask", Ask);
            Bind("Export", async () =>
            {
                // The plan is checked again on every export; if that check fails, Bind reports it
                // and nothing is saved.
                await RefreshPlan();
                if (!pro) throw new InvalidOperationException("Сохранение разбора входит в Pro · 599 ₽ за 30 дней.");
                if (last == "") throw new InvalidOperationException("Сначала получите ответ.");
                var dlg = new SaveFileDialog { Filter = "Текст (*.txt)|*.txt", FileName = "Melbera-разбор.txt" };
                // UTF8Encoding(true) writes a byte order mark at the start of the file.
                if (dlg.ShowDialog(w) == true) File.WriteAllText(dlg.FileName, Transcript(), new UTF8Encoding(true));
            });
            w.Loaded += async (s, e) => { try { await RefreshPlan(); } catch (Exception x) { Say(x.GetBaseException().Message); } };
        }

        /// <summary>
        /// Copies the fields but keeps ctx.bars and ctx.capturedAt; capturedAt falls back to now
        /// once Changed has cleared it.
        /// </summary>
        ChartContext Input()
        {
            return new ChartContext
            {
                kind = "melbera.context.v1",
                source = (string)Get<ComboBox>("Source").SelectedItem,
                symbol = Box("Symbol").Text.Trim(),
                interval = Box("Interval").Text.Trim(),
                notes = Box("Notes").Text.Trim(),
                capturedAt = ctx.capturedAt ?? DateTimeOffset.UtcNow.ToString("o"),
                bars = ctx.bars
            };
        }
        void Changed(bool symbolChanged)
        {
            if (setting) return;
            if (symbolChanged) { ctx.bars = new List<Bar>(); ctx.capturedAt = null; }
            chat.Clear(); last = "";
            Box("Answer").Text = "Задайте вопрос по этому контексту.";
            // With bars present the summary shows their count and the t value of the last bar.
            Get<TextBlock>("Summary").Text = ctx.bars.Count == 0 ? "Контекст для модели · текст наблюдений" : "Импортировано свечей: " + ctx.bars.Count + " · последняя " + ctx.bars.Last().t;
        }
        async Task<Plan> Check(string candidate)
        {
            Uri u;
            // Needs an absolute https Supabase URL and a non-empty public key before any request
            // is sent.
            if (!Uri.TryCreate(cfg.supabaseUrl, UriKind.Absolute, out u) || u.Scheme != "https" || string.IsNullOrWhiteSpace(cfg.publicKey))
                throw new InvalidOperationException("Для проверки Pro подключите Supabase в config.js.");
            // A leading slash makes the RPC path replace any path already in supabaseUrl.
            using (var r = new HttpRequestMessage(HttpMethod.Post, new Uri(u, "/rest/v1/rpc/melbera_entitlement")))
            {
                r.Headers.Add("apikey", cfg.publicKey);
                // The Bearer header is added only for keys without the sb_publishable_ prefix.
                if (!cfg.publicKey.StartsWith("sb_publishable_")) r.Headers.TryAddWithoutValidation("Authorization", "Bearer " + cfg.publicKey);
                r.Content = new StringContent(Analysis.Json.Serialize(new { device_id = device, device_token = candidate }), Encoding.UTF8, "application/json");
                using (var res = await cloud.SendAsync(r))
                {
                    if (!res.IsSuccessStatusCode) throw new IOException("Supabase: HTTP " + (int)res.StatusCode);
                    var p = Analysis.Json.Deserialize<Plan>(await res.Content.ReadAsStringAsync());
                    // A response without a plan means the key is not valid for this device.
                    if (p == null || p.plan == null) throw new InvalidOperationException("Ключ недействителен для этого ПК.");
                    return p;
                }
            }
        }
        void Apply(Plan p) { pro = p != null && p.plan == "Pro"; Get<TextBlock>("Tier").Text = pro ? "Pro" : "Base"; }
        async Task RefreshPlan()
        {
            // Resets to Base first, so pro stays false if the check below throws.
            Apply(null);
            if (token == "") return;
            Apply(await Check(token));
        }
        /// <summary>
        /// A header line with symbol, interval and source, then each message labelled by role,
        /// separated by blank lines.
        /// </summary>
        string Transcript() { return ctx.symbol + " · " + ctx.interval + " · " + ctx.source + "\r\n" + string.Join("\r\n\r\n", chat.Select(m => (m.role == "user" ? "Вы" : "Melbera") + ": " + m.content)); }

        async Task Ask()
        {
            // The snapshot is taken before any await, and the fields are locked, so the question
            // is asked about exactly what was shown.
            var snapshot = Input();
            snapshot.Validate();
            var q = Box("Question").Text.Trim();
            if (q == "") throw new InvalidOperationException("Введите вопрос.");
            StackPanel fields = Get<StackPanel>("ContextFields");
            fields.IsEnabled = false; Box("Question").IsEnabled = false;
            try
            {
                string note = "";
                // A temporary Supabase or network outage must never leave the trader
                // without the free local analysis; the failure degrades to Base.
                try { await RefreshPlan(); } catch { note = " · профиль недоступен, применён Base"; }
                ctx = snapshot;
                Say("Quantfinlab анализирует выбранный контекст…");
                string answer;
                // chat holds only earlier turns here; this question and answer are appended only
                // after a successful reply.
                try { answer = await Analysis.Answer(snapshot, q, pro, chat); }
                catch (HttpRequestException) { throw new IOException("Ollama недоступна. Запустите её на этом ПК."); }
                last = answer;
                chat.Add(new ChatMessage { role = "user", content = q });
                chat.Add(new ChatMessage { role = "assistant", content = answer });
                Box("Answer").Text = Transcript();
                Box("Answer").ScrollToEnd();
                Say("Разбор готов" + note);
            }
            finally { fields.IsEnabled = true; Box("Question").IsEnabled = true; }
        }

        /// <summary>
        /// WPF requires the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Failures while building the window, such as a bad config, are shown in a message
            // box.
            try { new Application().Run(new Desktop().w); }
            catch (Exception x) { MessageBox.Show(x.GetBaseException().Message, "Melbera"); }
        }
    }
}
