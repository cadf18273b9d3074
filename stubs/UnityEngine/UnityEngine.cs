// Stand-in for Unity's engine types (UnityEngine), which cannot be had here: only the members that the
// plugin, the game stand-in and the example host use.
using System;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => FormattableString.Invariant($"({x}, {y}, {z})");
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public sealed class Transform
    {
        public Vector3 position { get; set; }
    }

    public class Component
    {
        public Transform transform { get; } = new Transform();
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class CanvasGroup : Component
    {
        public float alpha { get; set; }
    }
}
