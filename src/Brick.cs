/*
 * The two records MainWindow keeps for what stands in the world. A Brick is a box in scenery with
 * optional stud and inlet quads; it is either a building brick, the locked baseplate, or a
 * knocked-off avatar part that falls as debris. An AvatarPart is one piece of the figure, laid out
 * in avatar space from the feet up, which becomes a Brick when it is detached.
 */
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace RublocksClient
{
    public sealed class Brick
    {
        /// <summary>
        /// Shown on the status line and written to place files.
        /// </summary>
        public string Name;
        /// <summary>
        /// Centre of the box in world units.
        /// </summary>
        public Point3D Position;
        /// <summary>
        /// Full extents along X, Y and Z.
        /// </summary>
        public Vector3D Size;
        public Color Color;
        /// <summary>
        /// Locked bricks (the baseplate) are never removed, written to a place or treated as walls.
        /// </summary>
        public bool Locked;
        /// <summary>
        /// The box model in scenery, plus the optional quads above the top and below the bottom.
        /// </summary>
        public GeometryModel3D Model;
        public GeometryModel3D StudModel;
        public GeometryModel3D InletModel;
        /// <summary>
        /// Whether the box is drawn into the shadow map; only the baseplate turns it off.
        /// </summary>
        public bool CastsShadow = true;
        /// <summary>
        /// True while the brick is falling debris stepped every frame; a resting brick is still.
        /// </summary>
        public bool Dynamic;
        /// <summary>
        /// Turn about +Y in degrees, applied before the translation to Position.
        /// </summary>
        public double RotationY;
        /// <summary>
        /// Debris velocity in units per second.
        /// </summary>
        public Vector3D Velocity;
    }

    public sealed class AvatarPart
    {
        /// <summary>
        /// "Head", "Torso", "Left Arm" and so on; the torso's name breaks every joint.
        /// </summary>
        public string Name;
        /// <summary>
        /// The part's box or head model in the avatar group, plus its optional stud and inlet quads.
        /// </summary>
        public GeometryModel3D Model;
        public GeometryModel3D StudModel;
        public GeometryModel3D InletModel;
        /// <summary>
        /// Centre of the part in avatar space, with the feet at Y 0.
        /// </summary>
        public Point3D LocalPosition;
        /// <summary>
        /// Full extents, used for debris physics once the part is detached.
        /// </summary>
        public Vector3D Size;
        public Color Color;
        /// <summary>
        /// False once the part has been knocked off or hidden.
        /// </summary>
        public bool Attached;
    }
}
