/*
 * Switches the pickup's chains through its transfer, and gives access to the dynamics model's
 * rigidbody and interior components, each looked up on the same object when read.
 */
using System;
using TellaDor.Vehicles;
using UnityEngine;

namespace VehicleDynamics
{
    public interface ITransfer
    {
        event Action OnChains;
    }

    // The transfer case of the user's pickup, with its chains switch.
    public class Transfer : MonoBehaviour, ITransfer
    {
        public event Action OnChains;

        public void SetChains(bool active)
        {
            GetComponent<UserVehiclePickup>().activeChains = active;
            // The event carries no value; listeners read activeChains, which is already set.
            OnChains?.Invoke();
        }
    }

    public class DynamicsModel : MonoBehaviour
    {
        public Rigidbody VehicleRigidbody => GetComponent<Rigidbody>();

        public T GetInteriorComponent<T>()
        {
            return GetComponent<T>();
        }
    }
}
