/*
 * Moves the z component of the centre-of-mass offset of two AGX rigid bodies toward set values
 * while the excavator drive train reports turning, and back to their starting values when it does
 * not. InjectDependencies fetches the drive train. Init records the starting offsets and switches
 * both bodies to user values. FixedUpdate then eases and writes the offsets on each physics step,
 * but only after Init has run.
 */
using VehicleDynamics.ComponentBasedModel;
using AGXUnity;
using UnityEngine;

public class CenterOfMassControllerComponent : BaseVehicleComponent
{
    [Header("AGX RigidBodies")]
    [SerializeField] private RigidBody _body;
    [SerializeField] private RigidBody _chassis;
    
    [SerializeField] private float turningBodyZvalue;
    [SerializeField] private float turningChassisZvalue;
    
    [Header("Settings")]
    [SerializeField] private float smoothSpeed = 2f; 
    
    [Header("Gizmo Settings")]
    [SerializeField] private bool showGizmos = true;
    [SerializeField] private float gizmoSphereRadius = 0.05f;

    private Vector3 defaultBodyCenterOfMass;
    private Vector3 defaultChassisCenterOfMass;
    private ExcavatorDriveTrainWheels _driveTrainController;
    
    private bool init = false;
    private bool isTurning;
    
    private float currentBodyZ;
    private float currentChassisZ;

    public override void InjectDependencies(IContainer container)
    {
        base.InjectDependencies(container);
        _driveTrainController = container.GetVehicleComponent<ExcavatorDriveTrainWheels>();
    }
    
    public override void Init()
    {
        // The defaults are read before UseDefault is cleared, so they are the offsets in effect at
        // Init; x and y stay at these values from then on.
        defaultBodyCenterOfMass = _body.MassProperties.CenterOfMassOffset.Value;
        defaultChassisCenterOfMass = _chassis.MassProperties.CenterOfMassOffset.Value;

        // With UseDefault off, the UserValue written in SetCenterOfMassImmediate is the offset the
        // body uses.
        _body.MassProperties.CenterOfMassOffset.UseDefault = false;
        _chassis.MassProperties.CenterOfMassOffset.UseDefault = false;

        currentBodyZ = defaultBodyCenterOfMass.z;
        currentChassisZ = defaultChassisCenterOfMass.z;
        
        init = true;
    }

    void FixedUpdate()
    {
        // Skips physics steps until Init has recorded the defaults and seeded currentBodyZ and
        // currentChassisZ.
        if (!init) return;
        var currentIsTurning = _driveTrainController.isTurning;
        if (currentIsTurning != isTurning)
        {
            isTurning = currentIsTurning;
        }

        float targetBodyZ = isTurning ? turningBodyZvalue : defaultBodyCenterOfMass.z;
        float targetChassisZ = isTurning ? turningChassisZvalue : defaultChassisCenterOfMass.z;

        // The factor is fixedDeltaTime times smoothSpeed, for example 0.02 × 2 = 0.04, so each
        // step closes 4% of the remaining gap. Mathf.Lerp clamps the factor to 1, so a product of
        // 1 or more jumps straight to the target.
        currentBodyZ = Mathf.Lerp(currentBodyZ, targetBodyZ, Time.fixedDeltaTime * smoothSpeed);
        currentChassisZ = Mathf.Lerp(currentChassisZ, targetChassisZ, Time.fixedDeltaTime * smoothSpeed);
        
        SetCenterOfMassImmediate(_body, defaultBodyCenterOfMass, currentBodyZ);
        SetCenterOfMassImmediate(_chassis, defaultChassisCenterOfMass, currentChassisZ);
    }
    
    private void SetCenterOfMassImmediate(RigidBody rb, Vector3 original, float zValue)
    {
        Vector3 newValue = new Vector3(original.x, original.y, zValue);
        rb.MassProperties.CenterOfMassOffset.UserValue = newValue;
    }
}
