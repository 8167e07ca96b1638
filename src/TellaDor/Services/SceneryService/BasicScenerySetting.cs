/*
 * Settings asset holding the allowed ground physic materials, loadable through GetSetting.
 */
using UnityEngine;

namespace TellaDor.Services.SceneryService
{
    public class BasicScenerySetting : ScriptableObject
    {
        public PhysicMaterial[] allowedGrounds;
    }
}
