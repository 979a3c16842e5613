using System;
using System.IO;
using System.Reflection;
using ValheimHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FpvDrone.Tests
{
    /// <summary>Drives the host as a person would: a fresh world, typed commands, the printed output.</summary>
    internal static class Game
    {
        static HostSession _host;

        /// <summary>Builds a fresh world (plugins stay loaded) and runs the lines; returns what was printed.</summary>
        internal static string Start(params string[] lines)
        {
            string o = Capture(() =>
            {
                _host = new HostSession(new CurrentOut());
                _host.Start();
                foreach (var l in lines) _host.Execute(l);
            });
            LoadLog ??= o;
            return o;
        }

        /// <summary>What the first start of the process printed, the plugins' load logs among it.</summary>
        internal static string LoadLog;

        /// <summary>Runs more lines in the current world.</summary>
        internal static string Do(params string[] lines) => Capture(() => { foreach (var l in lines) _host.Execute(l); });

        static string Capture(Action a)
        {
            var old = System.Console.Out;
            var w = new StringWriter();
            System.Console.SetOut(w);
            try { a(); }
            finally { System.Console.SetOut(old); }
            return w.ToString();
        }

        /// <summary>Writes to whatever Console.Out is now, so the host's own printing is captured by Do as well.</summary>
        sealed class CurrentOut : TextWriter
        {
            public override System.Text.Encoding Encoding => System.Console.Out.Encoding;
            public override void Write(char c) => System.Console.Out.Write(c);
            public override void Write(string s) => System.Console.Out.Write(s);
        }

        /// <summary>A static member of a plugin's internal class, read by name.</summary>
        internal static object Internal(string typeName, string member)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = asm.GetType(typeName);
                if (t == null) continue;
                const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                var f = t.GetField(member, all);
                if (f != null) return f.GetValue(null);
                return t.GetProperty(member, all)?.GetValue(null);
            }
            throw new ArgumentException(typeName + " not loaded");
        }
    }
}
