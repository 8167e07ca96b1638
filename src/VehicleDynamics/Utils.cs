/*
 * Helpers for linear rescaling and speed conversion.
 */
using UnityEngine;

namespace VehicleDynamics
{
    public static class MathUtils
    {
        // Maps value from [fromMin, fromMax] onto [toMin, toMax].
        public static float Scale(float value, float fromMin, float fromMax, float toMin, float toMax)
        {
            // Not clamped: Scale(5, 0, 10, 100, 200) gives 150 and Scale(15, 0, 10, 100, 200)
            // gives 250.
            return toMin + (value - fromMin) * (toMax - toMin) / (fromMax - fromMin);
        }
    }

    public static class RigidbodyExtensions
    {
        public static float SpeedInKilometersPerHour(this Rigidbody rigidbody)
        {
            // Metres per second to km/h: 10 m/s gives 36.
            return rigidbody.velocity.magnitude * 3.6f;
        }
    }
}
