// Stand-in for vvvv's utility assembly (VVVV.Utils.VMath, VVVV.Utils.VColor): only the members that
// the node folders use.
using System;

namespace VVVV.Utils.VMath
{
    public struct Vector2D
    {
        public double x;
        public double y;

        public Vector2D(double x, double y) { this.x = x; this.y = y; }

        public double Length { get { return Math.Sqrt(x * x + y * y); } }

        public static Vector2D operator +(Vector2D a, Vector2D b) { return new Vector2D(a.x + b.x, a.y + b.y); }
        public static Vector2D operator -(Vector2D a, Vector2D b) { return new Vector2D(a.x - b.x, a.y - b.y); }
    }

    public struct Vector3D
    {
        public double x;
        public double y;
        public double z;

        public Vector3D(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    }

    public static class VMath
    {
        public static double Dist(Vector3D a, Vector3D b)
        {
            double dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}

namespace VVVV.Utils.VColor
{
    /// <summary>A colour with components from 0 to 1; equal when all four components are.</summary>
    public struct RGBAColor : IEquatable<RGBAColor>
    {
        public double R;
        public double G;
        public double B;
        public double A;

        public RGBAColor(double r, double g, double b, double a) { R = r; G = g; B = b; A = a; }

        public System.Drawing.Color Color
        {
            get { return System.Drawing.Color.FromArgb(Byte(A), Byte(R), Byte(G), Byte(B)); }
        }

        static int Byte(double v) { return (int)Math.Round(Math.Max(0, Math.Min(1, v)) * 255); }

        public bool Equals(RGBAColor o) { return R == o.R && G == o.G && B == o.B && A == o.A; }
        public override bool Equals(object o) { return o is RGBAColor && Equals((RGBAColor)o); }
        public override int GetHashCode() { return R.GetHashCode() ^ G.GetHashCode() * 3 ^ B.GetHashCode() * 7 ^ A.GetHashCode() * 11; }
    }
}
