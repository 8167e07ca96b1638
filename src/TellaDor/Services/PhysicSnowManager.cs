using System.Linq;
using TellaDor.Services.EnvironmentService;
using UnityEngine;

namespace TellaDor.Services
{
    public class PhysicSnowManager : MonoBehaviour
    {
        // Snow height in metres, one value per ThicknessSnowMode.
        [SerializeField] private float[] snowHeights = { 0f, 0.05f, 0.15f, 0.3f };
        private DeformableSurfaceEnvironment _surface;

        public void Init()
        {
            _surface = FindObjectsOfType<DeformableSurfaceEnvironment>().FirstOrDefault();
        }

        public void Init(IEnvironmentComponents environmentComponents)
        {
            _surface = environmentComponents.DeformableSurfaceEnvironment;
        }

        // The surface's snow lies evenly: the height is the same at every position; 0 without a surface.
        public float GetSnowHeight(Vector3 position)
        {
            return _surface ? snowHeights[(int)_surface.ThicknessSnowDefault] : 0f;
        }
    }
}
