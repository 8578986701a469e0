// Stand-in for vvvv, the program that loads plug-in nodes and evaluates them once a frame: it does
// vvvv's part for one node and no more. vvvv itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.Linq;
using System.Reflection;
using VVVV.Core.Logging;
using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using VVVV.Utils.VColor;
using VVVV.Utils.VMath;

namespace VVVV.Hosting
{
    /// <summary>Writes a node's log lines to standard error.</summary>
    public class ConsoleLogger : ILogger
    {
        public void Log(LogType logType, string message) { Console.Error.WriteLine("[" + logType + "] " + message); }
    }

    /// <summary>One node loaded from a plug-in assembly, its pins bound to spreads.</summary>
    public partial class NodeHost : IPluginHost
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public IPluginEvaluate Node { get; private set; }
        readonly List<KeyValuePair<string, object>> FInputs = new List<KeyValuePair<string, object>>();
        readonly List<KeyValuePair<string, object>> FOutputs = new List<KeyValuePair<string, object>>();
        int FFrame;

        /// <summary>Finds the node by its vvvv name, "Name (Category)" or "Name (Category Version)".</summary>
        public static NodeHost Load(string assemblyPath, string nodeName)
        {
            var assembly = Assembly.LoadFrom(assemblyPath);
            var type = assembly.GetTypes().FirstOrDefault(t =>
            {
                var info = t.GetCustomAttribute<PluginInfoAttribute>(false);
                return info != null && (VvvvName(info, false) == nodeName || VvvvName(info, true) == nodeName);
            });
            if (type == null) throw new ArgumentException("No node " + nodeName + " in " + assemblyPath);
            return new NodeHost(type);
        }

        static string VvvvName(PluginInfoAttribute info, bool withVersion)
        {
            return info.Name + " (" + info.Category + (withVersion && info.Version != null ? " " + info.Version : "") + ")";
        }

        NodeHost(Type type)
        {
            var container = new CompositionContainer(new TypeCatalog(type));
            container.ComposeExportedValue<ILogger>(new ConsoleLogger());
            container.ComposeExportedValue<IPluginHost>(this);
            Node = container.GetExportedValues<IPluginEvaluate>().Single();
            var pins = new List<Tuple<PinAttribute, object>>();
            for (var t = type; t != null; t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var pin = field.GetCustomAttribute<PinAttribute>();
                    if (pin == null) continue;
                    var spread = Activator.CreateInstance(typeof(Spread<>).MakeGenericType(field.FieldType.GetGenericArguments()), 1);
                    if (pin is InputAttribute) SetSlices(spread, new[] { DefaultOf(pin, SliceType(spread)) });
                    field.SetValue(Node, spread);
                    pins.Add(Tuple.Create(pin, spread));
                }
            foreach (var p in pins.OrderBy(p => p.Item1.Order))
                (p.Item1 is InputAttribute ? FInputs : FOutputs).Add(new KeyValuePair<string, object>(p.Item1.Name, p.Item2));
        }

        static Type SliceType(object spread) { return spread.GetType().GetGenericArguments()[0]; }

        static object DefaultOf(PinAttribute pin, Type t)
        {
            var v = pin.DefaultValues ?? new[] { pin.DefaultValue, pin.DefaultValue, pin.DefaultValue };
            if (t == typeof(string)) return pin.DefaultString ?? "";
            if (t == typeof(bool)) return pin.DefaultBoolean || pin.DefaultValue >= 0.5;
            if (t == typeof(Vector2D)) return new Vector2D(v[0], v[1]);
            if (t == typeof(Vector3D)) return new Vector3D(v[0], v[1], v.Length > 2 ? v[2] : 0);
            // Colour inputs always start white in this stub, whatever the pin's attribute names.
            // vvvv starts them with the pin's DefaultColor.
            if (t == typeof(RGBAColor)) return new RGBAColor(1, 1, 1, 1);
            return Convert.ChangeType(pin.DefaultValue, t, Inv);
        }

        static void SetSlices(object spread, Array slices)
        {
            var typed = Array.CreateInstance(SliceType(spread), slices.Length);
            slices.CopyTo(typed, 0);
            spread.GetType().GetMethod("AssignFrom").Invoke(spread, new object[] { typed });
        }

        static int Count(object spread) { return ((System.Collections.IEnumerable)spread).Cast<object>().Count(); }

        /// <summary>
        /// Evaluates one frame: sets the inputs that the line names ("Pin=slices; Pin=slices"),
        /// calls Evaluate with vvvv's SpreadMax and returns the output pins in the same syntax.
        /// </summary>
        public string Frame(string line)
        {
            FFrame++;
            foreach (var input in FInputs)
                input.Value.GetType().GetProperty("IsChanged").SetValue(input.Value, FFrame == 1);
            foreach (var assignment in line.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (assignment.Trim().Length == 0) continue;
                int eq = assignment.IndexOf('=');
                if (eq < 0) throw new FormatException("Expected Pin=slices: " + assignment);
                string name = assignment.Substring(0, eq).Trim();
                var spread = FInputs.FirstOrDefault(p => p.Key == name).Value;
                if (spread == null) throw new ArgumentException("No input pin " + name);
                string value = assignment.Substring(eq + 1).Trim();
                var slices = value.Length == 0 ? new string[0] : value.Split(',');
                SetSlices(spread, slices.Select(s => Parse(s.Trim(), SliceType(spread))).ToArray());
                spread.GetType().GetProperty("IsChanged").SetValue(spread, true);
            }
            int spreadMax = FInputs.Count == 0 ? 0 : FInputs.Min(p => Count(p.Value)) == 0 ? 0 : FInputs.Max(p => Count(p.Value));
            try
            {
                Node.Evaluate(spreadMax);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Frame " + FFrame + ": " + e);
            }
            var printed = FOutputs.Select(p => p.Key + "=" + Format(p.Value)).ToList();
            AfterEvaluate(printed);
            return string.Join("; ", printed);
        }

        partial void AfterEvaluate(List<string> printed);
        partial void BeforeDispose();

        /// <summary>Ends the run: a node that is IDisposable is disposed.</summary>
        public void Finish()
        {
            BeforeDispose();
            var disposable = Node as IDisposable;
            if (disposable != null) disposable.Dispose();
        }

        static object Parse(string s, Type t)
        {
            var parts = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Func<int, double> c = i => double.Parse(parts[i], Inv);
            if (t == typeof(string)) return s;
            if (t == typeof(bool)) return s == "1" || s.ToLowerInvariant() == "true";
            if (t == typeof(int)) return (int)Math.Round(c(0));
            if (t == typeof(Vector2D)) return new Vector2D(c(0), c(1));
            if (t == typeof(Vector3D)) return new Vector3D(c(0), c(1), c(2));
            if (t == typeof(RGBAColor)) return new RGBAColor(c(0), c(1), c(2), parts.Length > 3 ? c(3) : 1);
            return Convert.ChangeType(c(0), t, Inv);
        }

        static string Format(object slice)
        {
            if (slice is double) return ((double)slice).ToString("0.######", Inv);
            if (slice is bool) return (bool)slice ? "1" : "0";
            if (slice is Vector2D) { var v = (Vector2D)slice; return Format(v.x) + " " + Format(v.y); }
            if (slice is Vector3D) { var v = (Vector3D)slice; return Format(v.x) + " " + Format(v.y) + " " + Format(v.z); }
            if (slice is RGBAColor) { var v = (RGBAColor)slice; return Format(v.R) + " " + Format(v.G) + " " + Format(v.B) + " " + Format(v.A); }
            if (slice is string) return ((string)slice).Replace("\n", "\\n");
            var spread = slice as System.Collections.IEnumerable;
            if (spread != null)
            {
                var inner = spread.Cast<object>().ToList();
                return string.Join(inner.Any(i => i is System.Collections.IEnumerable && !(i is string)) ? " | " : ",", inner.Select(Format));
            }
            return Convert.ToString(slice, Inv);
        }
    }
}
