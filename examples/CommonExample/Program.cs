/*
 * Runs a series of BrimeVel.Common helpers on fixed inputs and prints each result, so the console
 * output shows how they behave. The steps are independent: date and time-span parsing against a
 * fixed base date, wildcard matching and truncation, an encryption round trip with a right and a
 * wrong key, compression of a repetitive text, a writer proxy and a trace listener that forward to
 * callbacks, and loading assemblies from a temporary folder that holds one valid and one invalid
 * file. The folder is created with a unique name and deleted at the end.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BrimeVel.Common.Diagnostics;
using BrimeVel.Common.Linq;
using BrimeVel.Common.Security;
using BrimeVel.Common.Utilities;
using TraceListener = BrimeVel.Common.Diagnostics.TraceListener;

namespace CommonExample {
    /// <summary>
    /// Runs the BrimeVel.Common helpers on values made here.
    /// </summary>
    internal static class Program {
        private static void Main() {
            // One format provider is used for both the standard "F" pattern and the custom
            // pattern, so the output shows how it affects each.
            var iso = CultureInfo.InvariantCulture.ToIso8601DateFormatting();
            // The date is UTC and carries 1 millisecond, so the output shows whether the formats
            // keep the kind and the fraction.
            var date = new DateTime(2017, 3, 5, 12, 14, 27, 1, DateTimeKind.Utc);
            Console.WriteLine($"ISO 8601: {date.ToString("F", iso)}   custom yyyy/MM/dd HH:mm: {date.ToString("yyyy/MM/dd HH:mm", iso)}");
            var baseDate = new DateTime(2020, 1, 2, 3, 4, 5);
            // A mix of relative expressions, a bare number, an absolute date and free text; when
            // TryConvertToDateTime returns false, the line prints "not a date" instead of a value.
            foreach (var s in new[] { "*", "* - 1d", "* + 90m", "86400000", "2019-12-31 23:00", "next week" }) {
                Console.WriteLine($"date '{s}' from {baseDate:yyyy-MM-dd HH:mm:ss} -> {(s.TryConvertToDateTime(baseDate, out var d) ? d.ToString("yyyy-MM-dd HH:mm:ss") : "not a date")}");
            }
            // As with the dates, each string is printed either with its converted TimeSpan or with
            // "not a time span" when the conversion returns false.
            foreach (var s in new[] { "30s", "1.5h", "250ms", "2d", "01:02:03", "5 weeks" }) {
                Console.WriteLine($"time span '{s}' -> {(s.TryConvertToTimeSpan(out var t) ? t.ToString() : "not a time span")}");
            }
            Console.WriteLine($"'Report-2020.TXT' like 'report-*.txt': {"Report-2020.TXT".Like("report-*.txt")}, like 'report-?.txt': {"Report-2020.TXT".Like("report-?.txt")}");
            Console.WriteLine($"truncated to 12: {"The quick brown fox".Truncate(12, "...")}");

            var key = new byte[] { 4, 8, 15, 16, 23, 42 };
            var cipher = EncryptionHelper.Encrypt("my password", key);
            // TryDecrypt is called with a different one-byte key, and only its boolean result is
            // printed; the decrypted value is discarded.
            Console.WriteLine($"encrypted ({cipher.Length} chars), decrypted: {EncryptionHelper.Decrypt(cipher, key)}, other key works: {EncryptionHelper.TryDecrypt(cipher, new byte[] { 1 }, out _)}");
            // Joining 40 null strings gives 39 separator spaces, and each space becomes the
            // 21-character phrase, so the text is 39 × 21 = 819 characters.
            var text = string.Join(" ", new string[40]).Replace(" ", "all work and no play ");
            var packed = StringCompressor.Compress(text);
            Console.WriteLine($"compressed {text.Length} chars to {packed.Length}; round trip equal: {StringCompressor.Decompress(packed) == text}");

            // The callback prints each value it receives together with its runtime type name, so
            // the output shows what the proxy passes on for Write(42) and for the formatted
            // WriteLine.
            var proxy = new TextWriterProxy(value => Console.WriteLine($"[writer] {value} ({value.GetType().Name})"));
            proxy.Write(42);
            proxy.WriteLine("{0} of {1}", 3, 4);
            // Because of the alias, this is BrimeVel's TraceListener; Trace.WriteLine goes to
            // every registered listener, this one included.
            Trace.Listeners.Add(new TraceListener(message => Console.WriteLine("[trace] " + message)));
            Trace.WriteLine("routed through the trace listener");

            // The "N" format gives 32 hex digits without hyphens, so repeated runs do not collide
            // on the folder name.
            var folder = Path.Combine(Path.GetTempPath(), "CommonExample-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // AssemblyBuilderAccess.Save lets the dynamic assembly be written to disk in the given
            // folder, giving the loader one real assembly file.
            var plugin = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("ExamplePlugin"), AssemblyBuilderAccess.Save, folder);
            plugin.DefineDynamicModule("ExamplePlugin", "ExamplePlugin.dll");
            plugin.Save("ExamplePlugin.dll");
            // A file with a .dll name but text content, so the load step meets one file it cannot
            // load.
            File.WriteAllText(Path.Combine(folder, "Broken.dll"), "not an assembly");
            // The example expects load failures to arrive together as an AggregateException and
            // prints the message of each inner exception.
            try { AppDomain.CurrentDomain.LoadAssemblies(folder); }
            catch (AggregateException e) { foreach (var inner in e.InnerExceptions) Console.WriteLine("load failure: " + inner.Message); }
            Console.WriteLine("ExamplePlugin loaded: " + Array.Exists(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "ExamplePlugin"));
            Directory.Delete(folder, true);
        }
    }
}
