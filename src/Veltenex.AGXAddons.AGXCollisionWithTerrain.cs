using AGXUnity.Model;
using UnityEngine;

namespace Veltenex.AGXAddons
{
    public class AGXCollisionWithTerrain : MonoBehaviour
    {
        [SerializeField] private DeformableTerrain terrain;

        // Points on the machine, each tagged like its part; the blade's are "Bucket".
        [SerializeField] private Transform[] contactPoints;

        // True when a contact point with that tag is at or below the terrain's surface under it.
        public bool ContactHasTag(string tag)
        {
            foreach (var point in contactPoints)
            {
                if (point.CompareTag(tag) && point.position.y <= terrain.SampleHeight(point.position))
                    return true;
            }
            return false;
        }
    }
}
