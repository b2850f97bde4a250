using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;

namespace EVREREN.Integration.SelroFen
{
  public static class Extensions
  {
    /// <summary>
    /// Extension method adds the HasValue capability to a JObject
    /// </summary>
    /// <param name="j">Object the extension method is being applied to</param>
    /// <param name="token">Name of the property to check for</param>
    /// <returns>true/false depending on if the property exists or not</returns>

    public static bool HasValue(this JObject j, string token)
    {
      // False both when the property is absent and when it holds an explicit JSON null.
      return j[token] != null && (j[token].Type != JTokenType.Null);
    }

    /// <summary>
    /// Safely (without error) returns a null value if a supplied token doesn't exist
    /// </summary>
    /// <param name="j">Object the method is being applied to</param>
    /// <param name="token">Name of JObject Token to look for</param>
    /// <returns>Value of the token or null</returns>
    public static string SafeGet(this JObject j, string token)
    {
      string result = null;
      if (j.HasValue(token))
      {
        // The explicit cast turns numbers and booleans into their text. An object or array value
        // throws.
        result = (string)j[token];
      }

      return result;
    }

    /// <summary>
    /// Builds a JSON Array String from a collection of JObjects
    /// </summary>
    /// <param name="l">List of JObjects</param>
    /// <returns>A formatted JSON String</returns>
    public static string ToJsonArray(this List<JObject> l)
    {
      // Each element goes on its own line with a trailing comma. Two objects give
      // "[\n{a},\n{b}\n]"; an empty list gives "[\n]".
      StringBuilder sb = new StringBuilder("[");

      l.ForEach(j =>
      {
        sb.Append(Environment.NewLine);
        sb.Append(j);
        sb.Append(",");
      });

      if (l.Count > 0)
      {
        // Drops the comma after the last element.
        sb.Remove(sb.Length - 1, 1);
      }
      sb.Append(Environment.NewLine);
      sb.Append("]");

      return sb.ToString();
    }
  }
}
