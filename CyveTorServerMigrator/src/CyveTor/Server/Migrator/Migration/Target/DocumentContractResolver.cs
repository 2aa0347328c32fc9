/*
 * Makes Json.NET write property names in camel case by lowering a name's leading run of capitals;
 * DocumentTable's serializer settings use it.
 */
using Newtonsoft.Json.Serialization;

namespace CyveTor.Server.Migrator.Migration.Target
{
    public class DocumentContractResolver : DefaultContractResolver
    {
        protected override string ResolvePropertyName(string propertyName)
        {
            return ToCamelCase(propertyName);
        }

        private static string ToCamelCase(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }

            if (!char.IsUpper(s[0]))
            {
                return s;
            }

            var chars = s.ToCharArray();

            for (var i = 0; i < chars.Length; i++)
            {
                var hasNext = (i + 1 < chars.Length);
                // Lowering stops at the last capital before a lowercase letter, so "URLValue"
                // becomes "urlValue", "ID" becomes "id" and "Name" becomes "name". Index 0 is
                // always lowered.
                if (i > 0 && hasNext && !char.IsUpper(chars[i + 1]))
                {
                    break;
                }

                chars[i] = char.ToLowerInvariant(chars[i]);
            }

            return new string(chars);
        }
    }
}
