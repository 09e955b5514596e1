/*
 * Declares a callback interface whose one method receives a JsonObject.
 */
namespace splg;

public interface JsonObjectCallback
{
    void JsonObject(JsonObject obj);
}
