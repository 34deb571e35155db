using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace PelraRel.Core.Utils;

/// <summary>
/// A form's last-used settings as plain "Name=value" lines, one per public read/write property of
/// a simple type (text, number, bool, enum), in %AppData%\PelraRel\State.
/// </summary>
public static class SimpleStateFile
{
    public static string PathOf(string fileName) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "State", fileName);

    public static void Save<T>(T state, string path)
    {
        var sb = new StringBuilder();
        foreach (var p in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length > 0 || !Simple(p.PropertyType)) continue;
            object v = p.GetValue(state);
            if (v == null) continue;
            string s = Convert.ToString(v, CultureInfo.InvariantCulture);
            sb.Append(p.Name).Append('=').Append(s.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n")).Append('\n');
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>Null when the file does not exist; names not in the type and unreadable values are skipped.</summary>
    public static T Load<T>(string path) where T : class, new()
    {
        if (!File.Exists(path)) return null;
        var state = new T();
        foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
        {
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var p = typeof(T).GetProperty(line.Substring(0, eq), BindingFlags.Public | BindingFlags.Instance);
            if (p == null || !p.CanWrite || !Simple(p.PropertyType)) continue;
            string s = Unescape(line.Substring(eq + 1));
            try
            {
                Type t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                p.SetValue(state, t.IsEnum ? Enum.Parse(t, s) : Convert.ChangeType(s, t, CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is InvalidCastException) { }
        }
        return state;
    }

    private static bool Simple(Type t)
    {
        t = Nullable.GetUnderlyingType(t) ?? t;
        return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);
    }

    private static string Unescape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\' && i + 1 < s.Length)
            {
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }
}
