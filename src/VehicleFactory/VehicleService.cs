/*
 * Keeps the scene's main vehicle and signals when it is ready, gives access to a vehicle's model
 * and components, and reads wind settings from a JSON resource. The scene's Build calls
 * SetMainVehicle, which raises OnServiceReady. Consumers read MainVehicle afterwards; it stays
 * null until then.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Perception;
using TellaDor.Services;
using UnityEngine;
using VehicleDynamics;

namespace VehicleFactory
{
    public interface IVehicleService : IService
    {
        Vehicle MainVehicle { get; }
    }

    // Hands out the main vehicle once it is in the scene.
    public class VehicleService : IVehicleService
    {
        public event ServiceReady OnServiceReady;

        public Vehicle MainVehicle { get; private set; }

        public void SetMainVehicle(Vehicle vehicle)
        {
            MainVehicle = vehicle;
            // Raised on every call, including a repeat call or a null vehicle; handlers subscribed
            // later miss it.
            OnServiceReady?.Invoke(this);
        }
    }

    public class Vehicle : MonoBehaviour
    {
        [SerializeField] private GameObject model3D;

        public GameObject Model3D => model3D;
        /// <summary>
        /// Both lookups run GetComponent on each read and give null when the vehicle's object lacks
        /// that component.
        /// </summary>
        public IVehiclePerceptionController PerceptionController => GetComponent<IVehiclePerceptionController>();
        public DynamicsModel Dynamics => GetComponent<DynamicsModel>();

        /// <summary>
        /// Searches only the vehicle's own object, not its children.
        /// </summary>
        public T GetComponentInVehicle<T>()
        {
            return GetComponent<T>();
        }
    }

    public interface IVehicleConfigurationParserService
    {
        string WindSpace { get; }
        string WindDirection { get; }
        string WindIntesity { get; }
    }

    // Reads the vehicle's configuration file, Resources/VehicleConfiguration.json.
    public class VehicleConfigurationParserService : IVehicleConfigurationParserService
    {
        /// <summary>
        /// Read at construction; a missing file makes Resources.Load return null and the
        /// constructor throw NullReferenceException.
        /// </summary>
        private readonly Dictionary<string, string> _values = JsonConvert.DeserializeObject<Dictionary<string, string>>(Resources.Load<TextAsset>("VehicleConfiguration").text);

        /// <summary>
        /// An absent key throws KeyNotFoundException when the property is read, not at
        /// construction.
        /// </summary>
        public string WindSpace => _values["WindSpace"];
        public string WindDirection => _values["WindDirection"];
        public string WindIntesity => _values["WindIntesity"];
    }
}
