/*
 * Holds the excavator's engine-speed dial, turtle mode and AGX gear, and its hydraulic lock state,
 * each read from fields set in the inspector.
 */
using agxDriveTrain;
using UnityEngine;
using VehicleDynamics.ComponentBasedModel;

namespace VehicleDynamics
{
    public class ExcavatorGearBox : MonoBehaviour
    {
        // Engine-speed dial, 0..1.
        public float gearWheelValue;
        [SerializeField] private bool turtleMode;
        [SerializeField] private float gearRatio = 1f;

        public Gear AGXgear { get; private set; }

        public void Initialize()
        {
            AGXgear = new Gear();
            // The ratio is applied once here; AGXgear is null before Initialize, and later changes
            // to gearRatio do not reach it.
            AGXgear.setGearRatio(gearRatio);
        }

        public bool IsTurtleModeActive()
        {
            return turtleMode;
        }
    }
}

namespace VehicleDynamics.AGX
{
    public interface ITracksAGX
    {
    }

    public class ExcavatorController : BaseVehicleComponent
    {
        [SerializeField] private bool hydraulicLocked;

        public bool IsHydraulicLocked()
        {
            return hydraulicLocked;
        }
    }
}
