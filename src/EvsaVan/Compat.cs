using System.Diagnostics;
using System.Reflection;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets records compile for net48.
    /// </summary>
    internal static class IsExternalInit;
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

/// <summary>
/// Members that the code calls and net48 lacks, so that the calls stay as written.
/// </summary>
internal static class Net48Compat
{
    extension(System.Windows.Forms.Application)
    {
        /// <summary>
        /// net48 takes its DPI awareness from the manifest, so there is nothing to set here.
        /// </summary>
        public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode mode) => false;
    }

    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    extension(Environment)
    {
        /// <summary>
        /// The entry assembly is EvsaVan.exe both on Windows and under Mono, whose main module is
        /// mono itself.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;

        /// <summary>
        /// The high-resolution counter runs from system start on Windows and under Mono.
        /// </summary>
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
    }

    extension(Stream stream)
    {
        public void ReadExactly(byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
                if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0) throw new EndOfStreamException();
        }

        public Task CopyToAsync(Stream destination, CancellationToken cancellation) =>
            stream.CopyToAsync(destination, 81920, cancellation);
    }

    extension(HttpContent content)
    {
        public Task<Stream> ReadAsStreamAsync(CancellationToken cancellation) => content.ReadAsStreamAsync();
    }

    extension<T>(IEnumerable<T> source)
    {
        public IEnumerable<T> DistinctBy<TKey>(Func<T, TKey> key)
        {
            var seen = new HashSet<TKey>();
            foreach (T item in source)
                if (seen.Add(key(item))) yield return item;
        }
    }

    extension(string text)
    {
        public bool Contains(string value, StringComparison comparison) => text.IndexOf(value, comparison) >= 0;
    }
}
