/*
 * Declares the service contract with its ready and failure callbacks, and a base class for scene
 * services that lets a service learn whether another of its exact type is already in the scene.
 */
using System.Linq;
using UnityEngine;

namespace TellaDor.Services
{
    public delegate void ServiceReady(IService service);

    public delegate void ServiceInitializationFailed(IService service, ErrorCode errorCode, int level, string message);

    public enum ErrorCode
    {
        ServiceDependencyAlreadyInitialized,
        RequiredDependencyNotFound
    }

    public interface IService
    {
        event ServiceReady OnServiceReady;
    }

    public interface IPhysicEnvironmentService : IService, IInitializeInScene
    {
    }

    public abstract class MonoService : MonoBehaviour, IService
    {
        public abstract event ServiceReady OnServiceReady;
        public abstract event ServiceInitializationFailed OnServiceFailed;

        public bool IsServiceReady { get; protected set; }
        public string ServiceName => GetType().Name;

        // True when another live service of the same type exists.
        protected bool CheckInstance()
        {
            // Only objects that FindObjectsOfType returns count, which by default leaves out
            // inactive ones, and only the same exact type, not subclasses.
            return FindObjectsOfType<MonoService>().Any(service => service != this && service.GetType() == GetType());
        }
    }
}
