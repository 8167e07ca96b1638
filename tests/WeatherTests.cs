/*
 * Tests the physics environment service and the weather service: swapping ground materials, wind
 * drag, weather modifiers, and their effect on ground friction and the ground manager's weather
 * state. Each test builds its own scene, takes the service and ground manager from named scene
 * objects, and gets WeatherService from the scene's service container. The ground manager's
 * private weather and intensity are read through Inspector as one pair, so an expected state is
 * checked in a single comparison. Ceiling hits are simulated by setting the pickup's perception
 * flag and stepping one frame.
 */
using System.Linq;
using TellaDor.Configuration;
using TellaDor.Services;
using TellaDor.Services.EnvironmentService;
using TellaDor.Services.SceneryService;
using UnityEngine;
using VehicleDynamics;
using VehicleFactory;
using Xunit;

public class WeatherTests
{
    private readonly Scene _scene = Scene.Build();
    private readonly PhysicEnvironmentService _service = Scene.Get<PhysicEnvironmentService>("environment");
    private readonly ExtendedGroundMaterialManager _grounds = Scene.Get<ExtendedGroundMaterialManager>("groundMaterials");
    private readonly WeatherService _weather;

    public WeatherTests()
    {
        // The constructor runs after the field initializers, so _scene exists when the service is
        // fetched.
        _weather = _scene.Service<WeatherService>();
    }

    private float Friction(string ground) => _grounds.GetExtendedGroundMaterial(ground).physicMaterial.dynamicFriction;

    /// <summary>
    /// Returns the shared material instance, so Assert.Same checks identity and not equal values.
    /// </summary>
    private PhysicMaterial ColliderMaterial(string ground) => Scene.Get<Collider>(ground).sharedMaterial;

    private (WeatherGroundMaterialData.Weather, float) GroundWeather() =>
        ((WeatherGroundMaterialData.Weather)Inspector.Get(_grounds, "_weather"), (float)Inspector.Get(_grounds, "_weatherIntensity"));

    private void Ceiling(bool hit)
    {
        Inspector.Set(Scene.Get<Perception.VehiclePerceptionController>("pickup"), "ceilingHit", hit);
        _scene.Step(1);
    }

    [Fact]
    public void InitializingSwapsTheSceneMaterialsForTheManagersAndRefusesASecondService()
    {
        Assert.True(_service.IsServiceReady);
        // After initialization the road colliders and every allowed scenery ground must use the
        // manager's own material instances.
        Assert.Same(_grounds.GetExtendedGroundMaterial("Asphalt").physicMaterial, ColliderMaterial("asphaltRoad"));
        Assert.Same(_grounds.GetExtendedGroundMaterial("Sand").physicMaterial, ColliderMaterial("sandTrack"));
        var allowed = _scene.Service<FileConfiguration>().GetSetting<BasicScenerySetting>().allowedGrounds;
        Assert.All(allowed, m => Assert.Same(_grounds.GetExtendedGroundMaterial(m.name).physicMaterial, m));
        Assert.True((bool)Inspector.Get(_grounds, "rumbleEffect"));

        // A second service injected with the same bindings reports
        // ServiceDependencyAlreadyInitialized through OnServiceFailed when it initializes.
        var second = new GameObject("second").AddComponent<PhysicEnvironmentService>();
        Inspector.Inject(second, _scene.Bindings);
        ErrorCode? failure = null;
        // Only the error code, the second handler argument, is kept.
        second.OnServiceFailed += (_, code, _, _) => failure = code;
        second.InitializeInScene(new ExerciseConfiguration());
        Assert.Equal(ErrorCode.ServiceDependencyAlreadyInitialized, failure);
    }

    [Fact]
    public void WindFollowsTheConfigurationAndTurnsWithTheVehicle()
    {
        var drag = _service.DragForceManager;
        // The configured wind starts in world space with a z speed of 5 and gusts.
        Assert.Equal(Space.World, drag.space);
        Assert.Equal(5f, drag.mainVelocity.z, 3);
        Assert.True(drag.hasGusts);

        PhysicEnvironmentService.WindDirection? told = null;
        _service.OnChangeWindDirection += d => told = d;
        Scene.Find("pickup").transform.Rotate(new Vector3(0, 90, 0));
        // With the pickup turned 90 degrees, LEFT keeps z at 5, maps to WEST in the weather
        // service and notifies the listener. RIGHT maps to the menu key "EAST".
        _service.SetWindDirection(PhysicEnvironmentService.WindDirection.LEFT);
        Assert.Equal(5f, drag.mainVelocity.z, 3);
        Assert.Equal(EnvironmentParams.TDirection.WEST, _weather.WindDirection);
        Assert.Equal(PhysicEnvironmentService.WindDirection.LEFT, told);
        Assert.Equal(PhysicEnvironmentService.WindDirection.LEFT, _service.CurrentWindDirection);
        Assert.Equal("EAST", _service.GetMenuKeyWindDirection(PhysicEnvironmentService.WindDirection.RIGHT));

        // HIGH from the south and LOW from the north both give BACK, with x speeds of -20 and -5.
        _weather.ConfigureWind(EnvironmentParams.TIntensity.HIGH, EnvironmentParams.TDirection.SOUTH);
        Assert.Equal(PhysicEnvironmentService.WindDirection.BACK, _service.CurrentWindDirection);
        Assert.Equal(-20f, drag.mainVelocity.x, 3);
        _weather.ConfigureWind(EnvironmentParams.TIntensity.LOW, EnvironmentParams.TDirection.NORTH);
        Assert.Equal(PhysicEnvironmentService.WindDirection.BACK, _service.CurrentWindDirection);
        Assert.Equal(-5f, drag.mainVelocity.x, 3);
    }

    [Fact]
    public void RainWetsTheGround()
    {
        _weather.EnableModifier(new RainyModifier());
        _weather.SetIntensity(EnvironmentParams.TIntensity.HIGH);
        // Asphalt friction is 0.8 with no modifiers (see ChainsChangeTheGrip), and heavy rain
        // scales it by 0.7.
        Assert.Equal(0.8f * 0.7f, Friction("Asphalt"), 3);
    }

    /// <summary>
    /// Modifier names are turned into instances by Inspector.Convert, and null means no modifier,
    /// which keeps the ground Dry. Aquaplaning at speed 25 gives Aquaplaning, but at 20 it falls
    /// back to Wet at 1/3.
    /// </summary>
    [Theory]
    [InlineData("IcyModifier", EnvironmentParams.TIntensity.LOW, 0f, WeatherGroundMaterialData.Weather.Icy, 1f)]
    [InlineData("OilModifier", EnvironmentParams.TIntensity.LOW, 0f, WeatherGroundMaterialData.Weather.Icy, 1f)]
    [InlineData("SnowModifier", EnvironmentParams.TIntensity.MODERATE, 0f, WeatherGroundMaterialData.Weather.Icy, 2 / 3f)]
    [InlineData("HailModifier", EnvironmentParams.TIntensity.LOW, 0f, WeatherGroundMaterialData.Weather.Wet, 1 / 3f)]
    [InlineData("AquaplaningModifier", EnvironmentParams.TIntensity.LOW, 25f, WeatherGroundMaterialData.Weather.Aquaplaning, 1f)]
    [InlineData("AquaplaningModifier", EnvironmentParams.TIntensity.LOW, 20f, WeatherGroundMaterialData.Weather.Wet, 1 / 3f)]
    [InlineData(null, EnvironmentParams.TIntensity.HIGH, 0f, WeatherGroundMaterialData.Weather.Dry, 1f)]
    public void WeatherRules(string modifier, EnvironmentParams.TIntensity intensity, float speed, WeatherGroundMaterialData.Weather weather, float weatherIntensity)
    {
        Scene.Get<Rigidbody>("pickup").velocity = new Vector3(speed, 0, 0);
        if (modifier != null)
        {
            _weather.EnableModifier((IModifierEnvironment)Inspector.Convert(modifier, typeof(IModifierEnvironment)));
        }

        _weather.SetIntensity(intensity);
        Assert.Equal((weather, weatherIntensity), GroundWeather());
    }

    [Fact]
    public void CeilingLocksTheGroundDryUntilItClears()
    {
        // A ceiling hit forces Dry at 0.5 even while modifiers are enabled, and the asphalt
        // collider keeps its normal material. Clearing the ceiling restores Icy at 1.
        _weather.EnableModifier(new IcyModifier());
        Ceiling(true);
        Assert.Equal((WeatherGroundMaterialData.Weather.Dry, 0.5f), GroundWeather());
        _weather.EnableModifier(new DegradedAsphaltModifier());
        Assert.Equal((WeatherGroundMaterialData.Weather.Dry, 0.5f), GroundWeather());
        Assert.Same(_grounds.GetExtendedGroundMaterial("Asphalt").physicMaterial, ColliderMaterial("asphaltRoad"));

        Ceiling(false);
        Assert.Equal((WeatherGroundMaterialData.Weather.Icy, 1f), GroundWeather());
    }

    [Fact]
    public void DegradedAsphaltAndIcyAdherenceComeAndGo()
    {
        _weather.EnableModifier(new DegradedAsphaltModifier());
        // Degraded asphalt swaps in a material named "DegradedAsphalt", and disabling it restores
        // the manager's instance.
        Assert.Equal("DegradedAsphalt", ColliderMaterial("asphaltRoad").name);
        _weather.DisableModifier(new DegradedAsphaltModifier());
        Assert.Same(_grounds.GetExtendedGroundMaterial("Asphalt").physicMaterial, ColliderMaterial("asphaltRoad"));

        _weather.EnableModifier(new IcyAdherentModifier());
        // Icy adherence lowers the pickup collider's friction from 1 to 0.5 until the modifier is
        // disabled.
        Assert.Equal(0.5f, ColliderMaterial("pickup").dynamicFriction);
        _weather.DisableModifier(new IcyAdherentModifier());
        Assert.Equal(1f, ColliderMaterial("pickup").dynamicFriction);
    }

    [Fact]
    public void SnowOnTheSurfaceReachesTheGround()
    {
        Scene.Get<DeformableSurfaceEnvironment>("environment").ThicknessSnowDefault = ThicknessSnowMode.High;
        // High snow thickness scales asphalt's 0.8 by 0.55 and reports a snow height of 0.3.
        Assert.Equal(0.8f * 0.55f, Friction("Asphalt"), 3);
        Assert.Equal(0.3f, _service.GetSnowHeight(Vector3.right));
    }

    [Fact]
    public void ChainsChangeTheGrip()
    {
        Scene.Get<Transfer>("pickup").SetChains(true);
        // Chains raise asphalt friction from 0.8 to 1, and removing them restores 0.8.
        Assert.Equal(1f, Friction("Asphalt"), 3);
        Scene.Get<Transfer>("pickup").SetChains(false);
        Assert.Equal(0.8f, Friction("Asphalt"), 3);
    }

    [Fact]
    public void TyrePressureRevertsTheOldSettingAndAppliesTheNew()
    {
        _service.UpdatePhysicMaterialWithPressureTire("Sand");
        Assert.Equal(0.8f, Friction("Sand"), 3);
        Assert.Equal(0.8f, Friction("Asphalt"), 3);

        // Going from the "Sand" setting to "Critic" expects sand at 1 and asphalt at 1.4, up from
        // 0.8 for both.
        _service.UpdatePhysicMaterialWithPressureTire("Critic");
        Assert.Equal(1f, Friction("Sand"), 3);
        Assert.Equal(1.4f, Friction("Asphalt"), 3);
    }

    [Fact]
    public void EndingTheExerciseStopsTheService()
    {
        // After End the service is no longer ready. Setting the main vehicle does not add a second
        // PhysicAdherenceManager, and a ceiling hit gives Dry at 0.
        _scene.End();
        Assert.False(_service.IsServiceReady);
        _scene.Service<VehicleService>().SetMainVehicle(Scene.Get<Vehicle>("pickup"));
        Assert.Single(Scene.Find("environment").GetComponents<PhysicAdherenceManager>());
        Ceiling(true);
        Assert.Equal((WeatherGroundMaterialData.Weather.Dry, 0f), GroundWeather());

        _weather.EnableModifier(new RainyModifier());
        _weather.SetIntensity(EnvironmentParams.TIntensity.HIGH);
        _weather.ConfigureWind(EnvironmentParams.TIntensity.HIGH, EnvironmentParams.TDirection.SOUTH);
        // Rain, intensity and wind set after End leave friction and wind at their earlier values.
        Assert.Equal(0.8f, Friction("Asphalt"), 3);
        Assert.Equal(5f, _service.DragForceManager.mainVelocity.z, 3);
    }
}
