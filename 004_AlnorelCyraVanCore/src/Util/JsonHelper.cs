/*
 * Parses JSON and flattens it into a dictionary keyed by dotted paths; array elements are keyed by
 * their index, and only scalar values are stored. Example: {"a":{"b":1},"c":[true,null]} gives
 * "a.b" = 1, "c.0" = true and "c.1" = null. A scalar root is stored under the empty key, and empty
 * objects or arrays add no entries.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Alnorel.CyraVan.Core.Util;

public class JsonHelper
{
    public static Dictionary<string, object> DeserializeAndFlatten(string json)
    {
        Dictionary<string, object> dictionary = new Dictionary<string, object>();
        JToken root = JToken.Parse(json);
        FillDictionaryFromJToken(dictionary, root, "");
        return dictionary;
    }

    private static void FillDictionaryFromJToken(Dictionary<string, object> dict, JToken token, string prefix)
    {
        switch (token.Type)
        {
            case JTokenType.Object:
                foreach (JProperty property in token.Children<JProperty>())
                {
                    FillDictionaryFromJToken(dict, property.Value, Join(prefix, property.Name));
                }
                break;
            case JTokenType.Array:
                int index = 0;
                foreach (JToken arrayItem in token.Children())
                {
                    FillDictionaryFromJToken(dict, arrayItem, Join(prefix, index.ToString()));
                    index++;
                }
                break;
            default:
                // Add throws on a repeated path; for example, {"a.b":1,"a":{"b":2}} produces "a.b"
                // twice.
                dict.Add(prefix, ((JValue)token).Value);
                break;
        }
    }

    private static string Join(string prefix, string name)
    {
        if (!String.IsNullOrEmpty(prefix))
        {
            return prefix + "." + name;
        }
        return name;
    }
}
