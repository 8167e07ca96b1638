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
        public static void AddTransformTo(Transform parent, string name)
        {
            new GameObject(name).transform.SetParent(parent);
        }
    }
}
