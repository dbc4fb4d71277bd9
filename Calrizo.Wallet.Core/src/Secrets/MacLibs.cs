using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Calrizo.Wallet.Secrets
{
    /// <summary>
    /// Libraries that macOS ships with and resolves by their install path. They are used
    /// by plain managed code rather than P/Invoke; loaded once and never unloaded.
    /// </summary>
    internal static class MacLibs
    {
        public const string CoreFoundation =
            "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        public const string Security =
            "/System/Library/Frameworks/Security.framework/Security";

        /// <summary>
        /// Throws unless the runtime is on macOS, where <see cref="CoreFoundation"/> and
        /// <see cref="Security"/> exist. On every other platform loading them would fail.
        /// </summary>
        public static void Require()
        {
            if (!OperatingSystem.IsMacOS())
                throw new PlatformNotSupportedException("This code calls macOS system libraries and runs on macOS only.");
        }

        /// <summary>
        /// Keyed by the exact path with ordinal comparison; entries are only ever added, so each
        /// library is loaded at most once per process.
        /// </summary>
        private static readonly Dictionary<string, nint> Handles = new(StringComparer.Ordinal);

        private static nint Handle(string library)
        {
            // Lookup and load both happen under this lock, so two threads asking for the same
            // library cannot both load it.
            lock (Handles)
            {
                if (!Handles.TryGetValue(library, out nint handle))
                    Handles[library] = handle = NativeLibrary.Load(library);
                return handle;
            }
        }

        /// <summary>Resolves a symbol; throws <see cref="EntryPointNotFoundException"/> if absent.</summary>
        public static nint Export(string library, string symbol) =>
            NativeLibrary.GetExport(Handle(library), symbol);

        /// <summary>Resolves a symbol that names a value, and reads the value.</summary>
        public static nint Constant(string library, string symbol) =>
            Marshal.ReadIntPtr(Export(library, symbol));
    }
}
