using UnityEngine;

namespace TellaDor
{
    public static class ObjectExtensions
    {
        public static bool IsNotNull(this object value)
        {
            return value != null;
        }
    }

    public static class TransformUtils
    {
        // Adds a child object of that name under parent.
        public static Transform AddTransformTo(Transform parent, string name)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent);
            return child;
        }
    }
}
