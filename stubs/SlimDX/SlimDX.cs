// Stand-in for SlimDX's Direct3D 9 wrapper: only the members that folder 003 and the host call.
// No GPU is driven: a texture keeps its pixels in memory, found again by its small ComPointer handle.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SlimDX
{
    /// <summary>A locked surface's memory; WriteRange copies from the address it is given.</summary>
    public class DataStream
    {
        readonly byte[] FBuffer;
        long FPosition;

        internal DataStream(byte[] buffer) { FBuffer = buffer; }

        public void WriteRange(IntPtr data, long count)
        {
            if (data == IntPtr.Zero) throw new ArgumentNullException("data");
            Marshal.Copy(data, FBuffer, (int)FPosition, (int)count);
            FPosition += count;
        }
    }

    public class DataRectangle
    {
        internal DataRectangle(int pitch, DataStream data) { Pitch = pitch; Data = data; }
        public int Pitch { get; private set; }
        public DataStream Data { get; private set; }
    }
}

namespace SlimDX.Direct3D9
{
    public enum Usage { None }
    public enum Pool { Default, Managed }
    public enum Format { A8R8G8B8, L8 }
    [Flags] public enum LockFlags { None = 0, Discard = 0x2000 }

    public class Device
    {
        public IntPtr ComPointer { get; private set; }
        public static Device FromPointer(IntPtr pointer) { return new Device { ComPointer = pointer }; }
    }

    public class Texture : IDisposable
    {
        static readonly Dictionary<int, Texture> Live = new Dictionary<int, Texture>();
        static int FLastHandle;

        public Texture(Device device, int width, int height, int levels, Usage usage, Format format, Pool pool)
        {
            Width = width;
            Height = height;
            Format = format;
            Pixels = new byte[width * height * (format == Format.L8 ? 1 : 4)];
            lock (Live) { ComPointer = new IntPtr(++FLastHandle); Live[FLastHandle] = this; }
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public Format Format { get; private set; }
        /// <summary>Row after row, 4 bytes a pixel (B, G, R, A) for A8R8G8B8, 1 for L8.</summary>
        public byte[] Pixels { get; private set; }
        public IntPtr ComPointer { get; private set; }
        public bool Disposed { get; private set; }

        /// <summary>The live texture that a ComPointer names, or null.</summary>
        public static Texture FromComPointer(int handle)
        {
            Texture t;
            lock (Live) return Live.TryGetValue(handle, out t) ? t : null;
        }

        public Surface GetSurfaceLevel(int level) { return new Surface(this); }

        public void Dispose()
        {
            Disposed = true;
            lock (Live) Live.Remove(ComPointer.ToInt32());
        }
    }

    public class Surface
    {
        readonly Texture FTexture;
        internal Surface(Texture texture) { FTexture = texture; }

        public DataRectangle LockRectangle(LockFlags flags)
        {
            return new DataRectangle(FTexture.Pixels.Length / FTexture.Height, new DataStream(FTexture.Pixels));
        }

        public void UnlockRectangle() { }

        /// <summary>The wrapper holds no reference of its own here.</summary>
        public void Dispose() { }
    }
}
