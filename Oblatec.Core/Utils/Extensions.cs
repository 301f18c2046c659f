using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Oblatec.Core.Utils
{
    public static class StringExtensions
    {
        private static readonly CamelCaseNamingStrategy CamelCase = new CamelCaseNamingStrategy();

        /// <summary>
        /// Camel-cases as JSON does: "SampleName" gives "sampleName", "ID" gives "id".
        /// </summary>
        public static string ToLowerFirst(this string s) => CamelCase.GetPropertyName(s, false);

        public static string ToUpperFirst(this string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        public static string LC(this string s) => s?.ToLowerInvariant();
    }

    public static class StringBuilderExtensions
    {
        /// <summary>
        /// Appends the formatted line; the text always goes through string.Format, so "{{" gives "{".
        /// </summary>
        public static StringBuilder AppL(this StringBuilder sb, string format, params object[] args)
        {
            return sb.AppendLine(string.Format(format, args));
        }
    }

    public static class JObjectExtensions
    {
        /// <summary>
        /// Value&lt;T&gt; of the property whose name matches the key ignoring case.
        /// </summary>
        public static T ValueIC<T>(this JObject o, string key)
        {
            var token = o.GetValue(key, StringComparison.OrdinalIgnoreCase);
            return token == null ? default(T) : token.Value<T>();
        }

        public static IEnumerable<T> ValuesIC<T>(this JObject o, string key)
        {
            return o.GetValue(key, StringComparison.OrdinalIgnoreCase)?.Values<T>();
        }
    }
}
