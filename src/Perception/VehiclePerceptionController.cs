using System;
using UnityEngine;

namespace Perception
{
    public interface IVehiclePerceptionController
    {
        event Action<bool> OnCeilingChanged;
    }

    // Tells when the vehicle goes under a ceiling or out from under it.
    public class VehiclePerceptionController : MonoBehaviour, IVehiclePerceptionController
    {
        // What the engine's upward ray test reports this frame.
        [SerializeField] private bool ceilingHit;
        private bool _underCeiling;

        public event Action<bool> OnCeilingChanged;

        private void FixedUpdate()
        {
            if (ceilingHit != _underCeiling)
            {
                _underCeiling = ceilingHit;
                OnCeilingChanged?.Invoke(_underCeiling);
            }
        }
    }
}
