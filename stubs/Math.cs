// Stand-in for the game and ScriptHookVDotNet v3, not the real API: the vector that src/ uses.
namespace GTA.Math
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 Zero { get { return new Vector3(0f, 0f, 0f); } }

        public float DistanceTo(Vector3 other)
        {
            Vector3 d = this - other;
            return (float)System.Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
    }
}
