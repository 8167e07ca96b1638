/*
 * Applies tire-pressure presets to the ground materials. Each preset pairs a pressure ratio with
 * the ground categories it affects. A switch first applies the negated ratio of the current preset
 * to that preset's categories, then applies the new preset, so only one preset's offset is meant
 * to be in effect at a time.
 */
using System.Collections.Generic;
using VehicleDynamics;

namespace TellaDor.Services
{
    internal class PhysicTirePressureManager
    {
        private GroundSetting _currentGroundSetting;
        private ExtendedGroundMaterialManager _extendedGroundMaterialManager;

        /// <summary>
        /// "Default" and "Road" both have ratio 0 and list every category, so selecting them
        /// reverts the previous preset without applying a new offset. "Critic" applies 0.6 to every
        /// category.
        /// </summary>
        private Dictionary<string, GroundSetting> _groundSettings = new()
        {
            { "Default", new GroundSetting(0f, ExtendedGroundMaterial.GroundCategory.Road, ExtendedGroundMaterial.GroundCategory.Trail, ExtendedGroundMaterial.GroundCategory.Sand, ExtendedGroundMaterial.GroundCategory.Wadding, ExtendedGroundMaterial.GroundCategory.Grass, ExtendedGroundMaterial.GroundCategory.Ice) },
            { "Road", new GroundSetting(0, ExtendedGroundMaterial.GroundCategory.Road, ExtendedGroundMaterial.GroundCategory.Trail, ExtendedGroundMaterial.GroundCategory.Sand, ExtendedGroundMaterial.GroundCategory.Wadding, ExtendedGroundMaterial.GroundCategory.Grass, ExtendedGroundMaterial.GroundCategory.Ice) },
            { "Trail", new GroundSetting(0.2f, ExtendedGroundMaterial.GroundCategory.Trail) },
            { "Sand", new GroundSetting(0.4f, ExtendedGroundMaterial.GroundCategory.Sand) },
            { "Critic", new GroundSetting(0.6f, ExtendedGroundMaterial.GroundCategory.Road, ExtendedGroundMaterial.GroundCategory.Trail, ExtendedGroundMaterial.GroundCategory.Sand, ExtendedGroundMaterial.GroundCategory.Wadding, ExtendedGroundMaterial.GroundCategory.Grass, ExtendedGroundMaterial.GroundCategory.Ice) }
        };

        public PhysicTirePressureManager(ExtendedGroundMaterialManager extendedGroundMaterialManager)
        {
            _extendedGroundMaterialManager = extendedGroundMaterialManager;
            _currentGroundSetting = _groundSettings["Default"];
        }

        /// <summary>
        /// Example: switching from "Trail" to "Sand" applies -0.2 to Trail, then 0.4 to Sand. An
        /// unknown type throws after the revert has already run, and the current preset stays the
        /// reverted one.
        /// </summary>
        public void UpdatePhysicMaterialWithPressureTire(string type)
        {
            RevertMaterials();
            _currentGroundSetting = _groundSettings[type];
            UpdateMaterials();
        }

        private void UpdateMaterials()
        {
            _extendedGroundMaterialManager.UpdateTirePressure(_currentGroundSetting.PressureRatio,
                _currentGroundSetting.GroundCategories);
        }

        private void RevertMaterials()
        {
            _extendedGroundMaterialManager.UpdateTirePressure(-_currentGroundSetting.PressureRatio,
                _currentGroundSetting.GroundCategories);
        }

        /// <summary>
        /// Immutable pairing of a ratio and its categories; the categories array comes straight
        /// from the params arguments.
        /// </summary>
        private readonly struct GroundSetting
        {
            public GroundSetting(float pressureRatio,
                params ExtendedGroundMaterial.GroundCategory[] groundCategory)
            {
                PressureRatio = pressureRatio;
                GroundCategories = groundCategory;
            }

            public float PressureRatio { get; }
            public ExtendedGroundMaterial.GroundCategory[] GroundCategories { get; }
        }
    }
}
