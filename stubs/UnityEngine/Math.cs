// Stand-in for Unity's math and colour types: only the members the scripts use.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public static float Clamp01(float value) { return value < 0f ? 0f : (value > 1f ? 1f : value); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static int RoundToInt(float f) { return (int)Math.Round(f, MidpointRounding.ToEven); }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public float sqrMagnitude { get { return x * x + y * y; } }

        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        /// <summary>The shortest rotation that turns <paramref name="from"/> onto <paramref name="to"/>.</summary>
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            double fl = Math.Sqrt(from.x * from.x + from.y * from.y + from.z * from.z);
            double tl = Math.Sqrt(to.x * to.x + to.y * to.y + to.z * to.z);
            if (fl < 1e-6 || tl < 1e-6) return new Quaternion(0f, 0f, 0f, 1f);
            double fx = from.x / fl, fy = from.y / fl, fz = from.z / fl;
            double tx = to.x / tl, ty = to.y / tl, tz = to.z / tl;
            double dot = fx * tx + fy * ty + fz * tz;
            double cx = fy * tz - fz * ty, cy = fz * tx - fx * tz, cz = fx * ty - fy * tx;
            if (dot < -0.999999)
            {
                // Opposite vectors: half a turn about any axis at right angles to them.
                double ax = 0, ay = -fz, az = fy;
                if (ay * ay + az * az < 1e-6) { ax = fz; ay = 0; az = -fx; }
                double al = Math.Sqrt(ax * ax + ay * ay + az * az);
                return new Quaternion((float)(ax / al), (float)(ay / al), (float)(az / al), 0f);
            }
            double s = Math.Sqrt((1 + dot) * 2);
            return new Quaternion((float)(cx / s), (float)(cy / s), (float)(cz / s), (float)(s / 2));
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f, 1f); } }
    }
}
