/*
 * Converts objects to and from JSON with DataContractJsonSerializer, using UTF-8 both ways. It
 * also converts between DateTime and whole Unix seconds counted from a fixed UTC epoch.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace PelraRel.Core.Licensing
{
    internal static class Json
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static string Serialize<T>(T value)
        {
            var s = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                s.WriteObject(ms, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static T Deserialize<T>(string json) where T : class
        {
            // Blank input gives null without parsing. Malformed JSON throws from ReadObject, and a
            // result of another type becomes null through the as cast.
            if (string.IsNullOrWhiteSpace(json)) return null;
            var s = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return s.ReadObject(ms) as T;
        }

        public static long ToUnix(DateTime utc)
        {
            // The subtraction ignores DateTime.Kind, so the caller must pass UTC. The cast drops
            // the fraction: 1.9 s past the epoch gives 1.
            return (long)(utc - Epoch).TotalSeconds;
        }

        public static DateTime FromUnix(long seconds)
        {
            return Epoch.AddSeconds(seconds);
        }
    }
}
