/*
 * The look of the world: the sun direction that both the lights and the shadow map use, the light
 * rig, the shiny plastic of bricks and avatar parts, the matte baseplate, and the stud and inlet
 * patterns laid over the top and bottom faces. The patterns are tiled brushes that repeat once per
 * 1 by 1 stud of a face, drawn on the 0..1 texture of Geometry.HorizontalQuad. Every material is
 * frozen, so it can be shared between models and threads.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace RublocksClient
{
    public static class BrickVisual
    {
        /// <summary>
        /// The direction the sunlight travels, down and toward the default camera; the
        /// directional light and the shadow renderer both use it, so shadows fall where the light
        /// comes from.
        /// </summary>
        public static readonly Vector3D SunDirection = new Vector3D(0.62, -0.78, -0.55);

        /// <summary>
        /// Grey level and power of the specular highlight of ordinary plastic.
        /// </summary>
        private const byte DefaultSpecularLevel = 64;
        private const double DefaultSpecularPower = 30;

        /// <summary>
        /// A new group on each call, since BuildDefaultPlace adds it to a freshly cleared world: a
        /// soft ambient fill plus the sun along SunDirection.
        /// </summary>
        public static Model3DGroup BuildLightRig()
        {
            Model3DGroup rig = new Model3DGroup();
            rig.Children.Add(new AmbientLight(Color.FromRgb(105, 105, 105)));
            rig.Children.Add(new DirectionalLight(Color.FromRgb(190, 190, 190), SunDirection));
            return rig;
        }

        /// <summary>
        /// Plastic with the default highlight.
        /// </summary>
        public static Material Plastic(Color color)
        {
            return Plastic(color, DefaultSpecularLevel, DefaultSpecularPower);
        }

        /// <summary>
        /// The colour as a diffuse surface with a grey specular highlight of the given level and
        /// power on top.
        /// </summary>
        public static Material Plastic(Color color, byte specularLevel, double specularPower)
        {
            MaterialGroup group = new MaterialGroup();
            group.Children.Add(new DiffuseMaterial(new SolidColorBrush(color)));
            group.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromRgb(specularLevel, specularLevel, specularLevel)), specularPower));
            group.Freeze();
            return group;
        }

        /// <summary>
        /// The box's material: plastic for an ordinary brick, matte for a locked one (the
        /// baseplate), so the wide plate shows no glare.
        /// </summary>
        public static Material BrickMaterial(Color color, Vector3D size, bool locked)
        {
            if (!locked) return Plastic(color);
            DiffuseMaterial matte = new DiffuseMaterial(new SolidColorBrush(color));
            matte.Freeze();
            return matte;
        }

        /// <summary>
        /// The quad just above the top face: each stud cell is the colour with a lighter raised
        /// circle, ringed darker on its shaded side. Null for a face narrower than one stud.
        /// </summary>
        public static Material StudSurface(Color color, Vector3D size)
        {
            GeometryDrawing stud = new GeometryDrawing(new SolidColorBrush(Shade(color, 255, 0.3)),
                new Pen(new SolidColorBrush(Shade(color, 0, 0.25)), 0.05), new EllipseGeometry(new Point(0.5, 0.5), 0.3, 0.3));
            return TiledSurface(color, size, stud);
        }

        /// <summary>
        /// The quad just below the bottom face: each stud cell is the colour with a darker hollow
        /// ring where a stud of the brick below would fit. Null for a face narrower than one stud.
        /// </summary>
        public static Material InletSurface(Color color, Vector3D size)
        {
            GeometryDrawing inlet = new GeometryDrawing(null,
                new Pen(new SolidColorBrush(Shade(color, 0, 0.4)), 0.1), new EllipseGeometry(new Point(0.5, 0.5), 0.3, 0.3));
            return TiledSurface(color, size, inlet);
        }

        /// <summary>
        /// Draws one 1 by 1 cell of the colour with the mark on it, and tiles it size.X times
        /// across and size.Z times down the quad's texture.
        /// </summary>
        private static Material TiledSurface(Color color, Vector3D size, Drawing mark)
        {
            if (size.X < 1 || size.Z < 1) return null;
            DrawingGroup cell = new DrawingGroup();
            cell.Children.Add(new GeometryDrawing(new SolidColorBrush(color), null, new RectangleGeometry(new Rect(0, 0, 1, 1))));
            cell.Children.Add(mark);
            DrawingBrush brush = new DrawingBrush(cell);
            brush.Stretch = Stretch.Fill;
            brush.TileMode = TileMode.Tile;
            brush.ViewportUnits = BrushMappingMode.RelativeToBoundingBox;
            brush.Viewport = new Rect(0, 0, 1 / size.X, 1 / size.Z);
            DiffuseMaterial material = new DiffuseMaterial(brush);
            material.Freeze();
            return material;
        }

        /// <summary>
        /// Moves each channel the given fraction of the way toward target: 255 lightens, 0 darkens.
        /// </summary>
        private static Color Shade(Color color, byte target, double amount)
        {
            return Color.FromRgb((byte)(color.R + (target - color.R) * amount), (byte)(color.G + (target - color.G) * amount),
                (byte)(color.B + (target - color.B) * amount));
        }
    }
}
