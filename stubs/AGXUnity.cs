// Stand-in for AGXUnity (the AGX Dynamics binding for Unity): its components, each holding a plain agx stand-in.
using System.Linq;
using UnityEngine;

namespace AGXUnity
{
    public class Constraint : MonoBehaviour
    {
        public agx.Constraint Native { get; private set; }

        public T GetInitialized<T>() where T : Constraint
        {
            // This is always a Hinge on an empty body, unlike AGXUnity, which follows the
            // constraint's type.
            Native ??= new agx.Hinge(new agx.RigidBody(), new agx.Frame());
            return this as T;
        }
    }

    public class LockController : MonoBehaviour
    {
        public float Position { get; set; }
    }

    public class TargetSpeedController : MonoBehaviour
    {
        public bool Enable { get; set; } = true;
    }

    // DefaultValue is what AGX computes for the body; the host sets it, as nothing is computed here.
    public class DefaultAndUserValue<T>
    {
        public bool UseDefault { get; set; } = true;
        public T DefaultValue { get; set; }
        public T UserValue { get; set; }
        public T Value => UseDefault ? DefaultValue : UserValue;
    }

    public class MassProperties
    {
        public float Mass { get; set; } = 1f;
        public DefaultAndUserValue<Vector3> CenterOfMassOffset { get; } = new();
    }

    public class RigidBody : MonoBehaviour
    {
        public MassProperties MassProperties { get; } = new();
        public Vector3 LinearVelocity { get; set; }
    }

    // The one simulation of the scene, kept as a component so that a new scene starts a new one.
    public class Simulation : MonoBehaviour
    {
        public agxSDK.Simulation Native { get; } = new();

        public static Simulation Instance =>
            Object.FindObjectsOfType<Simulation>().FirstOrDefault() ?? new GameObject("AGXUnity.Simulation").AddComponent<Simulation>();
    }
}
