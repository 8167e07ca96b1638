/*
 * Lowers and restores the dynamic friction of the main vehicle's collider materials; Init must
 * supply the vehicle service before BadAdherence runs.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VehicleFactory;

namespace TellaDor.Services
{
    // The main vehicle's tyre grip: the friction of its wheel colliders' materials.
    public class PhysicAdherenceManager : MonoBehaviour
    {
        [SerializeField] private float badAdherenceFactor = 0.5f;
        private IVehicleService _vehicleService;
        private readonly Dictionary<PhysicMaterial, float> _originalFriction = new();

        public void Init(IVehicleService vehicleService)
        {
            _vehicleService = vehicleService;
        }

        public void BadAdherence()
        {
            // Restoring first keeps calls from compounding: with factor 0.5 and friction 0.8, two
            // calls in a row leave 0.4, not 0.2.
            OriginalAdhenrence();
            // Distinct lowers a material shared by several colliders only once; these are shared
            // materials, so every other collider using them changes too.
            var tyres = _vehicleService.MainVehicle.GetComponents<Collider>().Select(wheel => wheel.sharedMaterial).Distinct();
            foreach (var tyre in tyres)
            {
                _originalFriction[tyre] = tyre.dynamicFriction;
                tyre.dynamicFriction *= badAdherenceFactor;
            }
        }

        public void OriginalAdhenrence()
        {
            foreach (var (tyre, friction) in _originalFriction)
            {
                tyre.dynamicFriction = friction;
            }

            _originalFriction.Clear();
        }
    }
}
