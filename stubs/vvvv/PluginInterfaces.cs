// Stand-in for vvvv's plug-in interface assemblies (VVVV.PluginInterfaces.V1/V2, VVVV.Core.Logging):
// only the members that the node folders use. vvvv itself is not rebuilt; the host in Host/ runs nodes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace VVVV.PluginInterfaces.V2
{
    public enum PinVisibility { False, OnlyInspector, Hidden, True }

    /// <summary>Names a node as vvvv shows it and exports it for MEF.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class PluginInfoAttribute : ExportAttribute
    {
        public PluginInfoAttribute() : base(typeof(IPluginEvaluate)) { }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Version { get; set; }
        public string Help { get; set; }
        public string Tags { get; set; }
        public string Author { get; set; }
        public string Credits { get; set; }
        public bool AutoEvaluate { get; set; }
    }

    public abstract class PinAttribute : Attribute
    {
        protected PinAttribute(string name) { Name = name; }
        public string Name { get; private set; }
        public int Order { get; set; }
        public double DefaultValue { get; set; }
        public double[] DefaultValues { get; set; }
        public string DefaultString { get; set; }
        public bool DefaultBoolean { get; set; }
        public bool IsSingle { get; set; }
        public bool IsBang { get; set; }
        public bool IsToggle { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public PinVisibility Visibility { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class InputAttribute : PinAttribute { public InputAttribute(string name) : base(name) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public class OutputAttribute : PinAttribute { public OutputAttribute(string name) : base(name) { } }

    public interface IPluginEvaluate { void Evaluate(int SpreadMax); }

    public interface ISpread<T> : IEnumerable<T>
    {
        T this[int index] { get; set; }
        int SliceCount { get; set; }
        void AssignFrom(IEnumerable<T> values);
    }

    public interface IDiffSpread<T> : ISpread<T> { bool IsChanged { get; } }

    /// <summary>A pin's slices; reading and writing wrap around the slice count as in vvvv.
    /// One lock guards the slices, so a node's own thread may write a pin while the host reads it.</summary>
    public class Spread<T> : IDiffSpread<T>
    {
        readonly List<T> FSlices = new List<T>();

        public Spread(int sliceCount = 0) { SliceCount = sliceCount; }

        public bool IsChanged { get; set; }

        public T this[int index]
        {
            get { lock (FSlices) return FSlices[Wrap(index)]; }
            set { lock (FSlices) FSlices[Wrap(index)] = value; }
        }

        int Wrap(int index)
        {
            int n = FSlices.Count;
            return ((index % n) + n) % n;
        }

        public int SliceCount
        {
            get { lock (FSlices) return FSlices.Count; }
            set
            {
                lock (FSlices)
                {
                    if (value < FSlices.Count) FSlices.RemoveRange(value, FSlices.Count - value);
                    while (FSlices.Count < value) FSlices.Add(NewSlice());
                }
            }
        }

        // A spread of spreads gets an empty inner spread for each new slice, as vvvv's bin pins do.
        static T NewSlice()
        {
            var t = typeof(T);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ISpread<>))
                return (T)Activator.CreateInstance(typeof(Spread<>).MakeGenericType(t.GetGenericArguments()), 0);
            return default(T);
        }

        public void AssignFrom(IEnumerable<T> values)
        {
            var copy = new List<T>(values);
            lock (FSlices)
            {
                FSlices.Clear();
                FSlices.AddRange(copy);
            }
        }

        public IEnumerator<T> GetEnumerator() { lock (FSlices) return new List<T>(FSlices).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace VVVV.PluginInterfaces.V1
{
    public enum TSliceMode { Single, Dynamic }
    public enum TPinVisibility { False, OnlyInspector, Hidden, True }

    public interface IPluginOut { string Name { get; } }
    public interface IDXTextureOut : IPluginOut { }

    /// <summary>What vvvv hands a node's constructor: here only texture output pins are created through it.</summary>
    public interface IPluginHost
    {
        void CreateTextureOutput(string name, TSliceMode sliceMode, TPinVisibility visibility, out IDXTextureOut pin);
    }

    public interface IPluginDXTexture
    {
        void GetTexture(IDXTextureOut ForPin, int OnDevice, out int tex);
        void DestroyResource(IPluginOut ForPin, int OnDevice, bool OnlyUnManaged);
        void UpdateResource(IPluginOut ForPin, int OnDevice);
    }
}

namespace VVVV.Core.Logging
{
    public enum LogType { Debug, Message, Warning, Error }

    public interface ILogger { void Log(LogType logType, string message); }
}
