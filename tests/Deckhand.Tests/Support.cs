using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Deckhand;
using Xunit;

namespace Deckhand.Tests
{
    // Tests that set environment variables (PATH, TMPDIR, WINGET_STATE) share this collection,
    // so they never run at once.
    [CollectionDefinition("Environment")]
    public class EnvironmentCollection { }

    internal static class Internals
    {
        // Calls one of MainApp's private static methods.
        public static T Call<T>(string name, params object[] args)
        {
            var m = typeof(MainApp).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            try { return (T)m.Invoke(null, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        // The repository's folder of that name, found above the test binaries.
        public static string RepoDir(string name)
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, name))) return Path.Combine(d.FullName, name);
            throw new DirectoryNotFoundException(name);
        }

        public static string NewScratchDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "deckhand-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    // Collects progress lines at once, on the reporting thread; stderr lines come from another one.
    internal class Lines : List<string>, IProgress<string>
    {
        public void Report(string value) { lock (this) Add(value); }
    }

    // Sets environment variables for one test and puts the old values back.
    internal class EnvScope : IDisposable
    {
        private readonly Dictionary<string, string> _old = new Dictionary<string, string>();

        public EnvScope Set(string name, string value)
        {
            if (!_old.ContainsKey(name)) _old[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
            return this;
        }

        public void Dispose()
        {
            foreach (var kv in _old) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
        }
    }
}
