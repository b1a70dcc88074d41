/*
 * Round-trips JavaProperties: it loads a hand-written file with both comment styles, padded
 * separators, escapes, a continued line and a bare key, then stores a value full of characters
 * that need escaping and reloads it.
 */
using PelteTo.Core.Config;

namespace PelteTo.Tests;

public class JavaPropertiesTests
{
    [Fact]
    public void ReadsThePropertiesFormatAndStoresWhatItReads()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".properties");
        File.WriteAllText(path, "# comment\n! also a comment\n  name = value one\nkey\\ two:caf\\u00e9\ncertificate=AAAA\\\n    BBBB\nempty\n");

        JavaProperties props = JavaProperties.Load(path);
        Assert.Equal("value one", props.Get("name"));
        Assert.Equal("café", props.Get("key two"));
        Assert.Equal("AAAABBBB", props.Get("certificate"));
        Assert.Equal("", props.Get("empty"));
        Assert.Null(props.Get("comment"));

        const string tricky = " lead=:#!\\\n\tü";
        props.Set("tricky key", tricky);
        props.Store(path, "test");
        JavaProperties reloaded = JavaProperties.Load(path);
        Assert.Equal(tricky, reloaded.Get("tricky key"));
        Assert.Equal("AAAABBBB", reloaded.Get("certificate"));
        // A missing file loads as empty properties instead of throwing.
        Assert.Null(JavaProperties.Load(path + ".missing").Get("name"));
    }
}
