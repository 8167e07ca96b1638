/*
 * Tests the excavator's wheel drive train: the AGX power line it builds, and how the levers,
 * brake, speed dial and engine state act on it. xUnit makes a new test-class instance for each
 * test, so every test starts from its own freshly built scene. The drive train's private units are
 * read through Inspector by member name, so renaming one of those fields breaks these lookups. The
 * helpers check three things: whether two units are linked, the single gear ratio shared by a
 * side's gears, and the force range on the brake-hinge motors. Test parallelization is turned off
 * for the whole assembly, so two scenes are never built or stepped at once.
 */
using System.Linq;
using agx;
using agxDriveTrain;
using agxPowerLine;
using AGXUnity;
using UnityEngine;
using VehicleDynamics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ExcavatorTests
{
    private readonly Scene _scene = Scene.Build();
    /// <summary>
    /// Field initializers run in order, so _scene is built before the excavator's drive train is
    /// looked up.
    /// </summary>
    private readonly ExcavatorDriveTrainWheels _driveTrain = Scene.Get<ExcavatorDriveTrainWheels>("excavator");

    /// <summary>
    /// Casts whatever Inspector returns for the named member; asking for the wrong type throws
    /// InvalidCastException.
    /// </summary>
    private T Field<T>(string name) => (T)Inspector.Get(_driveTrain, name);

    /// <summary>
    /// For example, side "left" reads the member "_leftGears".
    /// </summary>
    private Gear[] Gears(string side) => Field<Gear[]>($"_{side}Gears");

    /// <summary>
    /// Any side other than "left" reads the right-side brake hinges.
    /// </summary>
    private Hinge[] Brakes(string side) => Field<Hinge[]>(side == "left" ? "_lefttBrakeHinges" : "_rightBrakeHinges");

    /// <summary>
    /// Distinct().Single() throws if a side has no gears or if its gears carry different ratios, so
    /// every call also asserts that all gears on a side agree.
    /// </summary>
    private double Ratio(string side) => Gears(side).Select(g => g.getGearRatio()).Distinct().Single();

    /// <summary>
    /// Two units count as linked when a shaft on from's connections also lists to, which means
    /// direct neighbours one shaft apart.
    /// </summary>
    private static bool Linked(Unit from, Unit to) => from.getConnections().Any(shaft => shaft.getConnections().Contains(to));

    /// <summary>
    /// A positive force expects an enabled motor limited to [-force, force]. Zero expects a
    /// disabled motor with a zero range. Precision 0 compares after rounding to whole newtons.
    /// </summary>
    private static void AssertBraked(Hinge[] hinges, double force)
    {
        Assert.All(hinges, h => Assert.Equal(force > 0, h.getMotor1D().getEnable()));
        Assert.All(hinges, h => Assert.Equal(force, h.getMotor1D().getForceRange().upper, 0));
        Assert.All(hinges, h => Assert.Equal(-force, h.getMotor1D().getForceRange().lower, 0));
    }

    /// <summary>
    /// Index 1 is the joint's second LockController, and the call throws if the joint has fewer
    /// than two.
    /// </summary>
    private float LockPosition(string joint) => Scene.Find(joint).GetComponents<LockController>()[1].Position;

    [Fact]
    public void StartBuildsTheDriveLineWithTheParkingBrakeOn()
    {
        var engine = Field<CombustionEngine>("_combustionEngine");
        var converter = Field<TorqueConverter>("_torqueConverter");
        var gearBox = Scene.Get<ExcavatorGearBox>("excavator").AGXgear;
        var differential = Field<Differential>("_differential");

        // Expected chain: engine to torque converter to gearbox to central differential, then on
        // each side through the clutch to the side differential and its nine gears.
        Assert.True(Linked(engine, converter) && Linked(converter, gearBox) && Linked(gearBox, differential));
        foreach (var side in new[] { "left", "right" })
        {
            var clutch = Field<DryClutch>($"_{side}Clutch");
            var sideDifferential = Field<Differential>($"_{side}Differential");
            Assert.True(Linked(differential, clutch) && Linked(clutch, sideDifferential));
            Assert.Equal(9, Gears(side).Length);
            Assert.All(Gears(side), gear => Assert.True(Linked(sideDifferential, gear)));
            Assert.Equal(1, Ratio(side));
            // At start every brake hinge already holds the full 1.05e6.
            AssertBraked(Brakes(side), 1.05e6);
        }
    }

    [Fact]
    public void StoppingTheEngineTakesItOutOfTheDriveLineAndStartingPutsItBack()
    {
        var engine = Field<CombustionEngine>("_combustionEngine");
        var powerLine = Field<PowerLine>("_powerLine");

        // Stopping disables the engine, removes it from the power line and drops every connection
        // it had.
        _driveTrain.StartEngine(false);
        Assert.False(engine.getEnable());
        Assert.False(powerLine.contains(engine));
        Assert.Empty(engine.getConnections());

        _driveTrain.StartEngine(true);
        Assert.True(engine.getEnable());
        Assert.True(powerLine.contains(engine));
        Assert.True(Linked(engine, Field<TorqueConverter>("_torqueConverter")));
        // After the restart the converter has exactly two connections, so a restart must not add
        // shafts. The left differential's 10 connections match its nine gears plus the link from
        // the clutch.
        Assert.Equal(2, Field<TorqueConverter>("_torqueConverter").getConnections().Length);
        Assert.Equal(10, Field<Differential>("_leftDifferential").getConnections().Length);
    }

    [Fact]
    public void LeversDriveTheTracksWhileTheEngineRuns()
    {
        _driveTrain.StartEngine(true);
        _scene.Step(10);
        _driveTrain.SetTracksDirectionAndClutch(0.6f, 0.6f);

        // With the engine running, lever 0.6 on both sides sets ratio 0.6, engages both clutches
        // and releases the brakes.
        Assert.Equal(0.6, Ratio("left"), 3);
        Assert.Equal(0.6, Ratio("right"), 3);
        Assert.True(Field<DryClutch>("_leftClutch").getEngage() && Field<DryClutch>("_rightClutch").getEngage());
        AssertBraked(Brakes("left"), 0);
        var throttle = Field<CombustionEngine>("_combustionEngine").getThrottle();
        Assert.InRange(throttle, _driveTrain.minThrottle, _driveTrain.maxRabbitThrottle);

        _driveTrain.StartEngine(false);
        // With the engine off, the same lever input gives ratio 0 and leaves the clutch released.
        _driveTrain.SetTracksDirectionAndClutch(0.6f, 0.6f);
        Assert.Equal(0, Ratio("left"));
        Assert.False(Field<DryClutch>("_leftClutch").getEngage());
    }

    /// <summary>
    /// The data gives left and right levers, the hydraulic lock, and the expected gear ranges.
    /// 0.005 gives 0, 0.9 gives 1, opposite levers of 0.5 give ±4.95, and a locked hydraulic zeroes
    /// both sides.
    /// </summary>
    [Theory]
    [InlineData(0.6f, 0.6f, false, 0.6, 0.6)]
    [InlineData(0.9f, 0.9f, false, 1, 1)]
    [InlineData(0.005f, 0.005f, false, 0, 0)]
    [InlineData(0.5f, -0.5f, false, 4.95, -4.95)]
    [InlineData(0.5f, 0f, false, 1.05, 0)]
    [InlineData(0.8f, 0.4f, false, 0.92, 1.6)]
    [InlineData(0.6f, 0.6f, true, 0, 0)]
    public void LeverRules(float left, float right, bool hydraulicLocked, double leftRatio, double rightRatio)
    {
        _driveTrain.StartEngine(true);
        Inspector.Set(Scene.Get<VehicleDynamics.AGX.ExcavatorController>("excavator"), "hydraulicLocked", hydraulicLocked);

        _driveTrain.SetTracksDirectionAndClutch(left, right);

        Assert.Equal(leftRatio, Field<float>("_leftGearRange"), 3);
        Assert.Equal(rightRatio, Field<float>("_rightGearRange"), 3);
        // A side whose gear range is zero must carry the full 1.05e6 brake; otherwise its brake is
        // released. Only the left clutch is checked against the range.
        AssertBraked(Brakes("left"), leftRatio == 0 ? 1.05e6 : 0);
        AssertBraked(Brakes("right"), rightRatio == 0 ? 1.05e6 : 0);
        Assert.Equal(leftRatio != 0, Field<DryClutch>("_leftClutch").getEngage());
    }

    [Fact]
    public void TheDialSetsTheEngineSpeedWithinTheTurtleOrRabbitRange()
    {
        var gearBox = Scene.Get<ExcavatorGearBox>("excavator");
        // Dial 0.5 expects 1100 rpm in turtle mode and 1700 rpm in rabbit mode; stopping the
        // engine drops the desired rpm to 0.
        gearBox.gearWheelValue = 0.5f;
        Inspector.Set(gearBox, "turtleMode", true);
        _scene.Step(1);
        Assert.Equal(1100f, Field<float>("desiredRPM"), 1);
        // customRPM needs many steps to reach the desired value, so it is read after 200 steps,
        // not after one.
        _scene.Step(200);
        Assert.Equal(1100f, Field<float>("customRPM"), 0);

        Inspector.Set(gearBox, "turtleMode", false);
        _scene.Step(1);
        Assert.Equal(1700f, Field<float>("desiredRPM"), 1);

        _driveTrain.StartEngine(false);
        _scene.Step(1);
        Assert.Equal(0f, Field<float>("desiredRPM"));
    }

    [Fact]
    public void SpeedIsReadFromTheBody()
    {
        // Velocity (3, 4, 0) has magnitude 5 m/s, and 5 × 3.6 gives the expected 18.
        Scene.Get<AGXUnity.RigidBody>("excavatorBody").LinearVelocity = new Vector3(3, 4, 0);
        Assert.Equal(18f, _driveTrain.GetCurrentSpeed());
    }

    [Fact]
    public void BrakeActsOnEveryWheel()
    {
        // Brake 0.5 gives 0.5 × 1.05e6 = 525000 on every hinge of both sides.
        _driveTrain.SetBrake(0.5f);
        AssertBraked(Brakes("left"), 525000);
        AssertBraked(Brakes("right"), 525000);
    }

    [Fact]
    public void TracksAnimateWithTheLevers()
    {
        _driveTrain.StartEngine(true);
        Scene.Get<ExcavatorGearBox>("excavator").gearWheelValue = 1f;
        _scene.Step(100);
        // Only the left lever is moved, so only the left track animator gets a speed and only the
        // left chain parts rotate.
        _driveTrain.SetTracksDirectionAndClutch(0.6f, 0f);

        Assert.True(Scene.Get<Animator>("excavatorLeftTrack").GetFloat("Speed") > 0);
        Assert.Equal(0, Scene.Get<Animator>("excavatorRightTrack").GetFloat("Speed"));
        Assert.NotEqual(Quaternion.identity, Scene.Find("excavatorLeftChainFront").transform.rotation);
        Assert.Equal(Quaternion.identity, Scene.Find("excavatorRightChainBack").transform.rotation);
    }

    [Fact]
    public void WheelsSteerWithTheLevers()
    {
        _driveTrain.StartEngine(true);
        // With opposite levers, the second LockController on each joint gets -1 or 1 while the
        // first one stays at 0; centred levers return it to 0.
        _driveTrain.SetTracksDirectionAndClutch(0.5f, -0.5f);
        Assert.Equal(-1f, LockPosition("excavatorLeftFrontJoint"));
        Assert.Equal(1f, LockPosition("excavatorLeftBackJoint"));
        Assert.Equal(1f, LockPosition("excavatorRightFrontJoint"));
        Assert.Equal(0f, Scene.Find("excavatorLeftFrontJoint").GetComponent<LockController>().Position);

        _driveTrain.SetTracksDirectionAndClutch(0f, 0f);
        Assert.Equal(0f, LockPosition("excavatorLeftFrontJoint"));
    }

    [Fact]
    public void ClutchesAndGearRatioAreSetByHand()
    {
        _driveTrain.SetLeftClutch(true);
        _driveTrain.SetRightClutch(false);
        Assert.True(Field<DryClutch>("_leftClutch").getEngage());
        Assert.False(Field<DryClutch>("_rightClutch").getEngage());

        // One call sets the same ratio on every gear of both sides.
        _driveTrain.SetGearDirection(2);
        Assert.Equal(2, Ratio("left"));
        Assert.Equal(2, Ratio("right"));
    }

    [Fact]
    public void CentreOfMassMovesWhileTurningAndBack()
    {
        var body = Scene.Get<AGXUnity.RigidBody>("excavatorBody").MassProperties.CenterOfMassOffset;
        _driveTrain.StartEngine(true);
        // Turning on one lever for 300 steps expects a user centre-of-mass offset with z -0.4.
        // Equal levers then bring z to 0.2, with y at 1.
        _driveTrain.SetTracksDirectionAndClutch(0.5f, 0f);
        _scene.Step(300);
        Assert.False(body.UseDefault);
        Assert.Equal(-0.4f, body.UserValue.z, 2);

        _driveTrain.SetTracksDirectionAndClutch(0.5f, 0.5f);
        _scene.Step(300);
        Assert.Equal(0.2f, body.UserValue.z, 2);
        Assert.Equal(1f, body.UserValue.y);
    }
}
