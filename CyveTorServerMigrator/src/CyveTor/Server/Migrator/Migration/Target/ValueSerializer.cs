/*
 * Turns entity values or change arrays into gzip-compressed UTF-8 JSON bytes, using default
 * Json.NET settings rather than the camelCase document settings.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using CyveTor.Server.Migrator.Migration.Target.Dto;
using Newtonsoft.Json;

namespace CyveTor.Server.Migrator.Migration.Target
{
    public static class ValueSerializer
    {
        public static byte[] Serialize(EntityValues values)
        {
            // Empty values yield null instead of a compressed empty object.
            if (values.IsEmpty)
            {
                return null;
            }

            var json = JsonConvert.SerializeObject(values);
            return Zip(Encoding.UTF8.GetBytes(json));
        }

        public static byte[] SerializeChanges(TargetChangeDto[] changes)
        {
            var json = JsonConvert.SerializeObject(changes);
            return Zip(Encoding.UTF8.GetBytes(json));
        }

        private static byte[] Zip(byte[] bytes)
        {
            using (var inputStream = new MemoryStream(bytes))
            using (var outputStream = new MemoryStream())
            {
                // The gzip stream is disposed before ToArray so its final block and trailer get
                // written; reading the output earlier would return truncated data.
                using (var zip = new GZipStream(outputStream, CompressionMode.Compress))
                {
                    inputStream.CopyTo(zip);
                }

                return outputStream.ToArray();
            }
        }
    }
}
