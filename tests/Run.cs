using System;
using System.Linq;
using System.Reflection;
using VVVV.Hosting;

namespace VVVV.Nodes.Tests
{
    /// <summary>Runs every public static method of the test classes; ends with "N passed, N failed".</summary>
    static class Run
    {
        static int Main()
        {
            int passed = 0, failed = 0;
            foreach (var method in typeof(Run).Assembly.GetTypes().Where(t => t.Name.EndsWith("Tests"))
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static)))
            {
                try { method.Invoke(null, null); passed++; Console.WriteLine("PASS " + method.DeclaringType.Name + "." + method.Name); }
                catch (TargetInvocationException e) { failed++; Console.WriteLine("FAIL " + method.DeclaringType.Name + "." + method.Name + ": " + e.InnerException); }
            }
            Console.WriteLine(passed + " passed, " + failed + " failed");
            return failed == 0 ? 0 : 1;
        }

        /// <summary>Loads a node as the host does and returns one output line per frame.</summary>
        public static string[] Frames(string assembly, string node, params string[] frames)
        {
            var host = NodeHost.Load(AppDomain.CurrentDomain.BaseDirectory + assembly, node);
            var outputs = frames.Select(host.Frame).ToArray();
            host.Finish();
            return outputs;
        }

        /// <summary>One output pin's slices from a frame's line.</summary>
        public static string Pin(string frame, string name)
        {
            return frame.Split(new[] { "; " }, StringSplitOptions.None).Single(p => p.StartsWith(name + "=")).Substring(name.Length + 1);
        }
    }
}
