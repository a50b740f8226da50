// Stand-in for the Unity engine's value types, assets and plain components that the mod uses.
// They hold values only; nothing is rendered, animated or collided.
using System;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public static Vector3 zero => default;
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate
    }

    public class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode { get; set; }
    }

    public class AnimationClip : Object
    {
        public float length { get; private set; }
    }

    public class Sprite : Object
    {
    }

    public class BoxCollider : Component
    {
    }
}
