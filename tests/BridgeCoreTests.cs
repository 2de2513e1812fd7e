using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SybeTo;
using Xunit;

// The contracts of Json and Paths that the backup, the connector and the CAD jobs rely on.
public class BridgeCoreTests
{
    /// <summary>
    /// Public fields rather than properties, a nullable int and a list, so the round trip covers
    /// every shape the saved state uses.
    /// </summary>
    sealed class Saved { public long Ticks; public int? Step; public List<string> Names; public bool Flag; }

    [Theory]
    [InlineData("{\"a\":\"x\"}", "x")]
    [InlineData("{\"a\":null}", "fb")]
    [InlineData("{}", "fb")]
    [InlineData("{\"a\":123}", "123")]
    [InlineData("{\"a\":12345678901234567}", "12345678901234567")]
    [InlineData("{\"a\":1.5}", "1.5")]
    [InlineData("{\"a\":{\"b\":1}}", "fb")]
    [InlineData("{\"a\":[1]}", "fb")]
    public void StrGivesTextDigitsOrTheFallback(string json, string expected)
    {
        var map = Json.Read<Dictionary<string, object>>(json);
        Assert.Equal(expected, Json.Str(map, "a", "fb"));
        // The two-argument form falls back to an empty string.
        Assert.Equal(expected == "fb" ? "" : expected, Json.Str(map, "a"));
        Assert.Null(Json.Str(null, "a", null));
    }

    [Theory]
    [InlineData("{\"a\":5}", 5.0, false)]
    [InlineData("{\"a\":\"5\"}", -1.0, false)]
    [InlineData("{\"a\":\"true\"}", -1.0, false)]
    [InlineData("{\"a\":true}", -1.0, true)]
    [InlineData("{\"a\":null}", -1.0, false)]
    public void NumberAndBoolTakeOnlyTheirOwnKind(string json, double number, bool flag)
    {
        var map = Json.Read<Dictionary<string, object>>(json);
        Assert.Equal(number, Json.Number(map, "a", -1));
        Assert.Equal(flag, Json.Bool(map, "a", false));
    }

    [Fact]
    public void ObjIsNeverNullAndReadsObjectsAsMaps()
    {
        var map = new Dictionary<string, object>();
        Assert.Same(map, Json.Obj(map));
        Assert.Empty(Json.Obj(null));
        Assert.Empty(Json.Obj("text"));
        Assert.Empty(Json.Obj(new[] { 1 }));
        Assert.Equal("x", Json.Str(Json.Obj(new { name = "x" }), "name", ""));
    }

    [Fact]
    public void ReadWriteAndAtomicKeepFieldsAndLongsExact()
    {
        string folder = Path.Combine(Path.GetTempPath(), "json-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            string path = Path.Combine(folder, "state.json");
            // 638412345678901234 is above 2^53 (about 9.007e15), so it survives only if longs are
            // never read back through a double.
            Json.Atomic(path, new Saved { Ticks = 638412345678901234, Step = 2, Names = new List<string> { "a" }, Flag = true });
            Json.Atomic(path, new Saved { Ticks = 638412345678901235, Step = 3, Names = new List<string> { "b" }, Flag = true });
            var saved = Json.Read<Saved>(File.ReadAllText(path));
            Assert.Equal(638412345678901235, saved.Ticks);
            Assert.Equal(3, saved.Step);
            Assert.Equal("b", saved.Names.Single());
            Assert.True(saved.Flag);
            // The second write replaced the first and left no other file behind in the folder.
            Assert.Equal(new[] { "state.json" }, Directory.GetFiles(folder).Select(Path.GetFileName).ToArray());
            Assert.Null(Json.Read<Saved>("null"));
            Assert.ThrowsAny<Exception>(() => Json.Read<Dictionary<string, object>>("{\"a\":"));
            // Property names are kept as written, and a null is written out rather than dropped.
            Assert.Equal("{\"snake_case\":null}", Json.Write(new { snake_case = (string)null }));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void HashIsLowercaseSha256OfUtf8()
    {
        Assert.Equal(BackupChunker.EmptySha256, Json.Hash(""));
        Assert.Equal("2cf24dba5fb0a30e26e83b2ac5b9e29e1b161e5c1fa7425e73043362938b9824", Json.Hash("hello"));
    }

    [Theory]
    [InlineData("job-1", true)]
    [InlineData("0123456789abcdef0123456789abcdef", true)]
    [InlineData("a.b_c", true)]
    [InlineData("", false)]
    [InlineData("a/b", false)]
    [InlineData("a\\b", false)]
    [InlineData("c:x", false)]
    [InlineData("..", false)]
    [InlineData("a b", false)]
    [InlineData("é", false)]
    public void SafeIdReturnsTheIdUnchangedOrThrows(string id, bool safe)
    {
        if (safe) Assert.Equal(id, Paths.SafeId(id));
        else Assert.Throws<InvalidDataException>(() => Paths.SafeId(id));
        // 129 characters is rejected whatever they are.
        Assert.Throws<InvalidDataException>(() => Paths.SafeId(new string('a', 129)));
    }

    [Theory]
    [InlineData("/r/a/b.txt", "/r/a", true)]
    [InlineData("/r/A/b.txt", "/r/a/", true)]
    [InlineData("/r/ab", "/r/a", false)]
    [InlineData("/r/a", "/r/a", false)]
    [InlineData("/r/a/../b", "/r/a", false)]
    public void IsWithinNeedsASeparatorAtTheBoundary(string path, string directory, bool within)
    {
        Assert.Equal(within, Paths.IsWithin(path, directory));
    }

    [Fact]
    public void ValidateKeepsPathsInsideTheAccessRoots()
    {
        string root = Path.Combine(Path.GetTempPath(), "roots-" + Guid.NewGuid().ToString("N"));
        string part = Path.Combine(root, "p", "a.sldprt");
        Directory.CreateDirectory(Path.GetDirectoryName(part));
        File.WriteAllText(part, "x");
        try
        {
            var roots = new[] { Path.Combine(root, "p") };
            // The "." segment is normalised away, and true demands that the file exists.
            Assert.Equal(part, Paths.Validate(Path.Combine(root, "p", ".", "a.sldprt"), roots, true));
            Assert.Equal(Path.Combine(root, "p", "new"), Paths.Validate(Path.Combine(root, "p", "new"), roots, false));
            Assert.Throws<ArgumentException>(() => Paths.Validate(Path.Combine(root, "p", "missing.sldprt"), roots, true));
            Assert.Throws<ArgumentException>(() => Paths.Validate(Path.Combine(root, "other.sldprt"), roots, false));
            // A UNC path is refused even though no root is a UNC path.
            Assert.Throws<ArgumentException>(() => Paths.Validate(@"\\server\share\a.sldprt", roots, false));
            // The link points back at root, so the path below resolves inside the roots, yet it
            // must still be refused.
            System.Diagnostics.Process.Start("ln", "-s \"" + root + "\" \"" + Path.Combine(root, "p", "link") + "\"").WaitForExit();
            Assert.Throws<ArgumentException>(() => Paths.Validate(Path.Combine(root, "p", "link", "p", "a.sldprt"), roots, true));
        }
        finally { Directory.Delete(root, true); }
    }
}
