/*
 * One world-space triangle handed to ShadowMapRenderer: its three corners, the single normal that
 * the renderer uses for light culling and shading, and whether it casts a shadow or only receives
 * one. MainWindow gathers these from brick and avatar meshes every frame; the renderer's probe and
 * self-test build them by hand. The struct is immutable, so a cached list can be shared safely.
 */
using System.Windows.Media.Media3D;

namespace RublocksClient
{
    public struct ShadowTriangle
    {
        /// <summary>
        /// First corner in world units.
        /// </summary>
        public readonly Point3D A;
        /// <summary>
        /// Second corner in world units.
        /// </summary>
        public readonly Point3D B;
        /// <summary>
        /// Third corner in world units.
        /// </summary>
        public readonly Point3D C;
        /// <summary>
        /// Unit normal of the surface; it is not derived from the winding of A, B and C.
        /// </summary>
        public readonly Vector3D Normal;
        /// <summary>
        /// True when the triangle is drawn into the light depth map; false for receivers only.
        /// </summary>
        public readonly bool Casts;

        /// <summary>
        /// Stores the corners, the normal and the caster flag as given.
        /// </summary>
        public ShadowTriangle(Point3D a, Point3D b, Point3D c, Vector3D normal, bool casts)
        {
            A = a;
            B = b;
            C = c;
            Normal = normal;
            Casts = casts;
        }
    }
}
