namespace splg;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

/// <summary>
/// A parsed JSON value: a <see cref="JsonObject" />, a <see cref="JsonList" /> or a <see cref="JsonString" />.
/// </summary>
public class JsonValue
{
    public virtual bool IsList()
    {
        return false;
    }

    public JsonObject AsObject()
    {
        return (JsonObject) this;
    }

    public JsonString AsString()
    {
        return (JsonString) this;
    }
}

/// <summary>
/// The text of a string; numbers, booleans and null keep the text they are written with, e.g. "12" or "true".
/// </summary>
public class JsonString : JsonValue
{
    public string value;

    public JsonString(string value)
    {
        this.value = value;
    }
}

public class JsonObject : JsonValue
{
    public Dictionary<string, JsonValue> entries = new Dictionary<string, JsonValue>();

    public bool HasEntry(string key)
    {
        return entries.ContainsKey(key);
    }

    /// <exception cref="Exception">If the key is missing</exception>
    public string GetString(string key)
    {
        return Get(key).AsString().value;
    }

    public string GetString(string key, string def)
    {
        return HasEntry(key) ? GetString(key) : def;
    }

    public int GetInt(string key, int def)
    {
        return HasEntry(key) ? int.Parse(GetString(key)) : def;
    }

    public bool GetBool(string key, bool def)
    {
        return HasEntry(key) ? bool.Parse(GetString(key)) : def;
    }

    /// <exception cref="Exception">If the key is missing</exception>
    public JsonList GetList(string key)
    {
        return (JsonList) Get(key);
    }

    private JsonValue Get(string key)
    {
        if (!entries.ContainsKey(key)) throw new Exception("Missing JSON entry " + key);
        return entries[key];
    }
}

/// <summary>
/// Reads JSON text into <see cref="JsonValue" />s; the parsing itself is done by System.Text.Json.
/// </summary>
public class JsonParser
{
    private string text;

    public JsonParser(string text)
    {
        this.text = text;
    }

    public JsonParser(StreamReader reader)
    {
        this.text = reader.ReadToEnd();
    }

    /// <exception cref="Exception">If the text is not a JSON object</exception>
    public JsonObject ParseObject()
    {
        using (JsonDocument doc = JsonDocument.Parse(text))
        {
            return (JsonObject) Convert(doc.RootElement);
        }
    }

    private static JsonValue Convert(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                JsonObject obj = new JsonObject();
                foreach (var p in e.EnumerateObject()) {
                    obj.entries[p.Name] = Convert(p.Value);
                }
                return obj;
            case JsonValueKind.Array:
                JsonList list = new JsonList();
                foreach (var v in e.EnumerateArray()) {
                    list.elements.Add(Convert(v));
                }
                return list;
            case JsonValueKind.String:
                return new JsonString(e.GetString());
            default:
                return new JsonString(e.GetRawText());
        }
    }
}
