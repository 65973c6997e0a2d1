using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Melbera;
using Xunit;

// Ask runs through Analysis.Answer against the Ollama stand-in from stubs/, started here.
public class AnswerTests
{
    static Process StandIn(string args, string store)
    {
        // Ollama.exe has to sit beside the test assembly. OLLAMA_MODELS points it at the given
        // store, so pulled names stay in that temporary folder.
        var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ollama.exe"), args) { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["OLLAMA_MODELS"] = store;
        return Process.Start(start);
    }
    /// <summary>
    /// Sections are separated by blank lines. The first is the range-test block and is skipped;
    /// each later section begins with its title before " · ".
    /// </summary>
    static string[] Titles(string answer) { return answer.Split(new[] { "\n\n" }, StringSplitOptions.None).Skip(1).Select(p => p.Substring(0, p.IndexOf(" · "))).ToArray(); }

    [Fact]
    public async Task AskIsRefusedBeforeAnyRequestWithoutBarsOrNotes()
    {
        var x = await Assert.ThrowsAsync<InvalidDataException>(() => Analysis.Answer(AnalysisTests.Context(), "Что дальше?", false, new ChatMessage[0]));
        Assert.StartsWith("Добавьте наблюдения", x.Message);
    }

    [Fact]
    public async Task AskAnswersWithTheRangeTestFirst_OnceTheModelIsPulled()
    {
        var store = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        var server = StandIn("serve", store);
        try
        {
            server.StandardOutput.ReadLine(); // printed once the port is open
            var ctx = AnalysisTests.Context(AnalysisTests.Flat(28, 105, 106));
            var missing = await Assert.ThrowsAsync<InvalidDataException>(() => Analysis.Answer(ctx, "Что дальше?", false, new ChatMessage[0]));
            Assert.Contains("«Установить модель»", missing.Message);
            using (var pull = StandIn("pull " + Analysis.Model, store)) pull.WaitForExit();
            var based = await Analysis.Answer(ctx, "Что дальше?", false, new ChatMessage[0]);
            Assert.StartsWith("Проверка диапазона по свечам · Два закрытия выше максимума предыдущих 20 свечей (101).", based);
            Assert.Equal(new[] { "Ответ", "Основной сценарий", "Основание", "Подтверждение", "Условие отмены" }, Titles(based));
            Assert.Contains("BTCUSDT 1h: закрытие 106", based);
            Assert.Equal("Альтернатива", Titles(await Analysis.Answer(ctx, "Что дальше?", true, new ChatMessage[0])).Last());
        }
        finally { server.Kill(); server.WaitForExit(); Directory.Delete(store, true); }
    }
}
