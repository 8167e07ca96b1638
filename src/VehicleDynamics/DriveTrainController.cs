/*
 * Base for vehicle drive trains built on AGX. Each frame, Update has the subclass compute
 * customRPM and then calls OnUpdate, and the engine queries read the AGX combustion engine that a
 * subclass assigns. The throttle, clutch and direction hooks do nothing here until overridden.
 */
using System.Linq;
using agxDriveTrain;
using agxPowerLine;
using UnityEngine;
using VehicleDynamics.ComponentBasedModel;

namespace VehicleDynamics
{
    public interface IClutch
    {
    }

    public abstract class DriveTrainController : BaseVehicleComponent
    {
        [SerializeField] protected float _minRPM = 800f;
        [SerializeField] protected float _maxRPM = 2000f;
        [SerializeField] protected float rpmAnimModifier = 0.5f;
        [SerializeField] protected CombustionEngineParameters _engineParameters = new();

        protected PowerLine _powerLine;
        protected CombustionEngine _combustionEngine;
        protected float desiredRPM;
        protected float customRPM;
        private float _mass;

        public override void Init()
        {
            Initialize();
        }

        protected virtual bool Initialize()
        {
            return true;
        }

        /// <summary>
        /// A subclass that overrides Update must call this base to keep customRPM current.
        /// </summary>
        protected virtual void Update()
        {
            CalculateCustomRPM();
            OnUpdate();
        }

        public virtual void OnUpdate()
        {
        }

        protected abstract void CalculateCustomRPM();

        protected agxSDK.Simulation GetSimulation()
        {
            return AGXUnity.Simulation.Instance.Native;
        }

        // Total mass of the vehicle's bodies.
        protected void CalculateMass()
        {
            // GetComponentsInChildren includes this object itself as well as its children.
            _mass = gameObject.GetComponentsInChildren<AGXUnity.RigidBody>().Sum(body => body.MassProperties.Mass);
        }

        public bool IsEngineStarted()
        {
            // Gives false, not an error, while no engine has been assigned.
            return _combustionEngine != null && _combustionEngine.getEnable();
        }

        public bool IsWorking()
        {
            return IsEngineStarted();
        }

        // Engine speed within its working range, 0 at the minimum and 1 at the maximum.
        public float GetNormalizedSpeed()
        {
            // Clamped to 0..1: with the defaults 800 and 2000, 1400 rpm gives 0.5, 600 gives 0 and
            // 2500 gives 1.
            return Mathf.InverseLerp(_minRPM, _maxRPM, customRPM);
        }

        public float GetRPMCombustionEngineAGX()
        {
            // Needs _combustionEngine to be assigned, as StartEngine does.
            return (float)_combustionEngine.getRPM();
        }

        public virtual void StartEngine(bool enable)
        {
            _combustionEngine.setEnable(enable);
        }

        public virtual void SetThrottle(float throttle)
        {
        }

        public virtual void SetClutch(float clutch)
        {
        }

        public virtual void SetClutch(bool enabler)
        {
        }

        public virtual bool IsGoingForward()
        {
            return false;
        }

        public abstract void SetBrake(float value);

        public abstract float GetCurrentSpeed();
    }
}
