/*
 * Reads the window markup and the settings script embedded in the Desktop assembly. It checks that
 * each named control has the expected element type and that the shipped settings point at a
 * loopback site with no Supabase address or key.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Melbera;
using Xunit;

public class ResourceTests
{
    /// <summary>
    /// A missing resource name fails here, because the stream is then null and the StreamReader
    /// constructor throws.
    /// </summary>
    static string Resource(string name) { using (var s = new StreamReader(typeof(Desktop).Assembly.GetManifestResourceStream(name))) return s.ReadToEnd(); }

    [Fact]
    public void TheWindowAndItsSettingsShipInsideTheProgram()
    {
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        // Each x:Name is mapped to its element's local name. A duplicate name would make
        // ToDictionary throw.
        var named = XDocument.Parse(Resource("Main.xaml")).Descendants().Where(e => e.Attribute(x + "Name") != null).ToDictionary(e => (string)e.Attribute(x + "Name"), e => e.Name.LocalName);
        foreach (var n in new[] { "Status", "Summary", "Tier" }) Assert.Equal("TextBlock", named[n]);
        foreach (var n in new[] { "Device", "Symbol", "Interval", "Notes", "Question", "Answer" }) Assert.Equal("TextBox", named[n]);
        foreach (var n in new[] { "Paste", "Import", "Profile", "Activate", "Install", "Ask", "Export" }) Assert.Equal("Button", named[n]);
        Assert.Equal(new[] { "ComboBox", "CheckBox", "PasswordBox", "StackPanel" }, new[] { "Source", "Pin", "Token", "ContextFields" }.Select(n => named[n]));
        // Desktop parses the object from the first '{' to the last '}'.
        var raw = Resource("config.js"); var cfg = Analysis.Json.Deserialize<Settings>(raw.Substring(raw.IndexOf('{'), raw.LastIndexOf('}') - raw.IndexOf('{') + 1));
        Assert.True(new System.Uri(cfg.siteUrl).IsLoopback); Assert.Equal("", cfg.supabaseUrl + cfg.publicKey);
    }
}
