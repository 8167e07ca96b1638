/*
 * Holds the chains flag and looks up the DynamicsModel on each read.
 */
using UnityEngine;
using VehicleDynamics;

namespace TellaDor.Vehicles
{
    public class UserVehiclePickup : MonoBehaviour
    {
        public bool activeChains;

        public DynamicsModel Dynamics => GetComponent<DynamicsModel>();
    }
}
