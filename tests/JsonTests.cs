/*
 * Exercises JsonParser and the JsonObject getters: escapes and nesting, defaults for missing keys,
 * and refusal of malformed input.
 */
using System;
using System.Linq;
using Xunit;

namespace splg.Tests;

public class JsonTests
{
    [Fact]
    public void ReadsNestedObjectsListsAndValues()
    {
        JsonObject obj = new JsonParser("{\"s\": \"a\\\"b\\u00e4\\n\", \"n\": -12, \"t\": true, " +
                                        "\"l\": [{\"k\": \"v\", \"m\": [\"x\", 2]}, [3]]}").ParseObject();
        Assert.Equal("a\"bä\n", obj.GetString("s"));
        Assert.Equal(-12, obj.GetInt("n", 0));
        Assert.True(obj.GetBool("t", false));

        JsonObject first = obj.GetList("l").First().AsObject();
        Assert.Equal("v", first.GetString("k"));
        // The number 2 in the list reads back as the string "2", so AsString also accepts numbers.
        Assert.Equal(new[] { "x", "2" }, first.GetList("m").Select(v => v.AsString().value));
        Assert.True(obj.GetList("l").Last().IsList());
    }

    [Fact]
    public void MissingKeysGiveTheDefaultOrThrow()
    {
        JsonObject obj = new JsonParser("{}").ParseObject();
        // Getters that take a default return it for an absent key. GetList, and GetString without
        // a default, throw with the key named in the message.
        Assert.Equal("d", obj.GetString("a", "d"));
        Assert.Equal(7, obj.GetInt("a", 7));
        Assert.True(obj.GetBool("a", true));
        Assert.Contains("splbs", Assert.ThrowsAny<Exception>(() => obj.GetList("splbs")).Message);
        Assert.Contains("name", Assert.ThrowsAny<Exception>(() => obj.GetString("name")).Message);
    }

    [Fact]
    public void MalformedTextThrows()
    {
        Assert.ThrowsAny<Exception>(() => new JsonParser("{\"a\": }").ParseObject());
        // A top-level array is refused by ParseObject even though it is valid JSON.
        Assert.ThrowsAny<Exception>(() => new JsonParser("[1, 2]").ParseObject());
    }
}
