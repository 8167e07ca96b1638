/*
 * Loads a list of ground materials from a JSON resource and gives each its own PhysicMaterial. It
 * keeps those materials' dynamic friction in step with the current weather, snow level, snow
 * chains and tyre-pressure offsets. Each Update method stores its input and then recomputes
 * friction for every material, so one change updates all of them at once. InitializationManager
 * must run before any Update call, because ApplyFriction walks GroundMaterials, which stays null
 * until then. DragForceManager and WindParametersScriptableObject only hold data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TellaDor.Services.EnvironmentService;
using UnityEngine;

namespace VehicleDynamics
{
    public static class WeatherGroundMaterialData
    {
        /// <summary>
        /// Order matters: the value cast to int indexes weatherLoss, from Dry at 0 to Aquaplaning
        /// at 3.
        /// </summary>
        public enum Weather
        {
            Dry,
            Wet,
            Icy,
            Aquaplaning
        }
    }

    [Serializable]
    public class ExtendedGroundMaterial
    {
        /// <summary>
        /// Keys for the tyre-pressure offsets.
        /// </summary>
        public enum GroundCategory
        {
            Road,
            Trail,
            Sand,
            Wadding,
            Grass,
            Ice
        }

        public string name;
        public GroundCategory category;
        public float dryFriction;
        /// <summary>
        /// Replaced by a new material at initialization, so any value read from the file is
        /// discarded.
        /// </summary>
        public PhysicMaterial physicMaterial;
    }

    // Friction of each ground material:
    //   dryFriction * (1 - weatherLoss * intensity) * (1 - snowLoss * snow level) + chainsGrip (with chains) + pressure of its category.
    public class ExtendedGroundMaterialManager : MonoBehaviour
    {
        [SerializeField] private string groundMaterialsFile = "GroundMaterials";
        // Friction lost at full intensity, one value per weather (Dry, Wet, Icy, Aquaplaning).
        [SerializeField] private float[] weatherLoss = { 0f, 0.3f, 0.8f, 0.9f };
        [SerializeField] private float snowLoss = 0.15f;
        [SerializeField] private float chainsGrip = 0.2f;
        [SerializeField] private bool rumbleEffect;

        /// <summary>
        /// Defaults are Dry, intensity 0, snow level 0 and no chains, so right after initialization
        /// each material's friction equals its dryFriction.
        /// </summary>
        private WeatherGroundMaterialData.Weather _weather;
        private float _weatherIntensity;
        private ThicknessSnowMode _snowLevel;
        private bool _chains;
        /// <summary>
        /// Offsets accumulate per category and are never cleared in this class.
        /// </summary>
        private readonly Dictionary<ExtendedGroundMaterial.GroundCategory, float> _pressure = new();

        public ExtendedGroundMaterial[] GroundMaterials { get; private set; }

        public void InitializationManager()
        {
            // A missing resource file gives null, and this line then throws
            // NullReferenceException.
            GroundMaterials = JsonConvert.DeserializeObject<ExtendedGroundMaterial[]>(Resources.Load<TextAsset>(groundMaterialsFile).text);
            foreach (var material in GroundMaterials)
            {
                material.physicMaterial = new PhysicMaterial(material.name);
            }

            ApplyFriction();
        }

        public PhysicMaterial[] GetExistentPhysicMaterials()
        {
            return GroundMaterials.Select(material => material.physicMaterial).ToArray();
        }

        public ExtendedGroundMaterial GetExtendedGroundMaterial(string materialName)
        {
            // Throws InvalidOperationException when no material has that name; with duplicate
            // names the first one wins.
            return GroundMaterials.First(material => material.name == materialName);
        }

        // changedIntensity: the intensity is the modifiers' own rather than the weather's; it is only logged.
        public void UpdateWeather(WeatherGroundMaterialData.Weather weather, float intensity, bool changedIntensity)
        {
            Debug.Log($"[GroundMaterials] weather {weather} at {intensity} (changed intensity: {changedIntensity})");
            _weather = weather;
            _weatherIntensity = intensity;
            ApplyFriction();
        }

        public void UpdateSnowLevel(ThicknessSnowMode snowLevel)
        {
            _snowLevel = snowLevel;
            ApplyFriction();
        }

        public void UpdateWeatherWithChains(bool chains)
        {
            _chains = chains;
            ApplyFriction();
        }

        public void UpdateTirePressure(float ratio, ExtendedGroundMaterial.GroundCategory[] categories)
        {
            foreach (var category in categories)
            {
                // Adds rather than replaces: two calls with ratio 0.1 for Sand leave +0.2 on every
                // Sand material, and categories never passed add nothing.
                _pressure[category] = _pressure.GetValueOrDefault(category) + ratio;
            }

            ApplyFriction();
        }

        public void ActivateRumbleEffect(bool active)
        {
            rumbleEffect = active;
        }

        private void ApplyFriction()
        {
            // Worked example: Wet at intensity 0.5 gives 1 - 0.3 * 0.5 = 0.85. With snow level 2
            // (0.7), chains on and dryFriction 0.8, friction is 0.8 * 0.85 * 0.7 + 0.2 = 0.676.
            var weatherFactor = 1f - weatherLoss[(int)_weather] * _weatherIntensity;
            // Uses the enum's integer value, so each step of snow level removes a further 0.15 of
            // the dry-based friction.
            var snowFactor = 1f - snowLoss * (int)_snowLevel;
            var chains = _chains ? chainsGrip : 0f;
            foreach (var material in GroundMaterials)
            {
                material.physicMaterial.dynamicFriction = material.dryFriction * weatherFactor * snowFactor + chains
                    + _pressure.GetValueOrDefault(material.category);
            }
        }
    }

    public class DragForceManager : MonoBehaviour
    {
        public Space space;
        public Vector3 mainVelocity;
        public bool hasGusts;
    }

    public class WindParametersScriptableObject : ScriptableObject
    {
        public float intensityNone;
        public float intensityLow;
        public float intensityModerate;
        public float intensityHigh;
        public Vector3 north;
        public Vector3 east;
        public Vector3 west;
        public Vector3 south;
        public bool hasGusts;
    }
}
