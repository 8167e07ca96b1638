/*
 * Defines a container through which vehicle components reach each other, and the components' empty
 * hooks for dependency injection and initialization.
 */
using UnityEngine;

namespace VehicleDynamics.ComponentBasedModel
{
    public interface IContainer
    {
        T GetVehicleComponent<T>();
    }

    public class BaseVehicleComponent : MonoBehaviour
    {
        public virtual void InjectDependencies(IContainer container)
        {
        }

        public virtual void Init()
        {
        }
    }

    // The vehicle's root: on Start it hands itself to every component of the vehicle, then initializes them.
    public class VehicleContainer : MonoBehaviour, IContainer
    {
        public T GetVehicleComponent<T>()
        {
            return GetComponent<T>();
        }

        private void Start()
        {
            // Only components on this same object take part, not those on children.
            var components = GetComponents<BaseVehicleComponent>();
            foreach (var component in components)
            {
                component.InjectDependencies(this);
            }

            // A separate pass, so every component has its dependencies before any Init runs.
            foreach (var component in components)
            {
                component.Init();
            }
        }
    }
}
