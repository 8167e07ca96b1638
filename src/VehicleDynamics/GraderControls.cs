/*
 * Holds the grader's lever gearbox, throttle, brakes and blade contact. The gearbox feeds the
 * lever position into an AGX gear ratio each frame and reports it in automatic form as R, N or D.
 */
using agxDriveTrain;
using UnityEngine;

namespace VehicleDynamics
{
    public enum GearboxGears
    {
        R,
        N,
        F1,
        F2,
        F3
    }

    public enum GearboxAutomaticGear
    {
        R,
        N,
        D
    }

    public class XEGearBox : MonoBehaviour
    {
        public GearboxGears leverGear = GearboxGears.N;
        public DryClutch clutch;
        public Gear gear;
        // One ratio per lever position, in the order of GearboxGears.
        [SerializeField] private float[] gearRatios = { -4f, 0f, 4f, 2.5f, 1.5f };

        public void Initialize()
        {
            clutch = new DryClutch();
            gear = new Gear();
            // Called at once so the ratio matches the lever before the first frame; Update needs
            // gear to exist.
            Update();
        }

        private void Update()
        {
            // Indexes by enum order: R gives -4, N 0, F1 4, F2 2.5 and F3 1.5, so gearRatios needs
            // five entries.
            gear.setGearRatio(gearRatios[(int)leverGear]);
        }

        public GearboxAutomaticGear GetAutomaticMode()
        {
            // All three forward gears report D.
            return leverGear switch
            {
                GearboxGears.R => GearboxAutomaticGear.R,
                GearboxGears.N => GearboxAutomaticGear.N,
                _ => GearboxAutomaticGear.D
            };
        }
    }

    public class XEThrottle : MonoBehaviour
    {
        public float NormalizedThrottle { get; set; }

        public void Initialize()
        {
            NormalizedThrottle = 0f;
        }
    }

    public class XEBrakes : MonoBehaviour
    {
        public float NormalizedBrake { get; set; }
        public bool ParkingBrake { get; set; }
    }

    public class GraderController : MonoBehaviour
    {
        // The blade's ground contact, as the physics reports it.
        [SerializeField] private bool bladeInFullContact;

        public bool IsBladeInFullContact()
        {
            return bladeInFullContact;
        }
    }
}
