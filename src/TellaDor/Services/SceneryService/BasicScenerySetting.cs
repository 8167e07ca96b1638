using UnityEngine;

namespace TellaDor.Services.SceneryService
{
    public class BasicScenerySetting
    {
        public PhysicMaterial[] allowedGrounds;
    }
}
