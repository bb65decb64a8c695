/*
 * Draws a shadow-alpha overlay for a perspective view in three steps. First, the triangles marked
 * as casters are rasterised into a 512×512 depth map built on an orthonormal basis around the
 * light direction. Next, the screen rectangle is worked out that the casters and their shadows
 * down to the lowest scene point can reach. Last, every triangle is rasterised through the camera
 * with a 1/depth buffer, and each nearest fragment is tested against the light map. Render must
 * run ClearBuffers, BuildLightBasis and FindLightBounds before either pass, because the passes
 * read the basis, bounds and scale fields those calls set. Probe and SelfTest build small scenes
 * from the same helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Windows.Media.Media3D;

namespace RublocksClient
{
    // The triangles the scene renders are rasterised into a single-channel light-space depth map,
    // and every camera-visible triangle then gets a per-fragment light-space lookup. The map covers
    // the light-facing bounds of the casters. The camera pass is clipped to a scissor that bounds
    // the casters together with their shadows projected down to the lowest point of the scene.
    public sealed class ShadowMapRenderer
    {
        /// <summary>
        /// Side length of the square light depth map in texels; the map is allocated once and
        /// reused for every call.
        /// </summary>
        private const int ShadowMapSize = 512;
        /// <summary>
        /// Depth bias as a multiple of the light-map texel size in world units, scaled further by
        /// how steeply the surface meets the light.
        /// </summary>
        private const double DepthBiasTexels = 1.6;
        /// <summary>
        /// Smallest bias allowed, used when the texel-based bias is tinier than this.
        /// </summary>
        private const double MinimumDepthBias = 0.012;
        /// <summary>
        /// Alpha given to a fully shadowed fragment on a surface that faces the light head-on;
        /// every alpha the renderer writes is at or below this value.
        /// </summary>
        private const byte MaximumAlpha = 60;

        /// <summary>
        /// Light-space depth per texel, row-major with 512 entries per row; cleared to positive
        /// infinity, so a texel no caster touched never shadows anything.
        /// </summary>
        private float[] lightDepth;
        /// <summary>
        /// Camera depth buffer holding 1/depth per pixel; cleared to zero, which counts as farther
        /// than any real surface.
        /// </summary>
        private float[] cameraDepth;
        /// <summary>
        /// Output buffer with four bytes per pixel, of which only the fourth (alpha) is ever
        /// written; the other three stay zero.
        /// </summary>
        private byte[] pixels;
        private int width, height;
        /// <summary>
        /// World size of one light-map texel along the larger of the two map axes, used to scale
        /// the depth bias.
        /// </summary>
        private double texelWorldSize;

        private Vector3D lightForward;
        private Vector3D lightRight;
        private Vector3D lightUp;
        /// <summary>
        /// Light-space extent of the casters on the lightRight and lightUp axes, padded in
        /// FindLightBounds.
        /// </summary>
        private double lightMinX, lightMaxX, lightMinY, lightMaxY;
        /// <summary>
        /// Factors that map the padded light-space extent onto texel coordinates 0..511.
        /// </summary>
        private double lightToMapX, lightToMapY;

        /// <summary>
        /// World-space box around all caster vertices; BuildScissor projects its corners.
        /// </summary>
        private double casterMinWorldX, casterMaxWorldX;
        private double casterMinWorldY, casterMaxWorldY;
        private double casterMinWorldZ, casterMaxWorldZ;
        /// <summary>
        /// Lowest world Y over every triangle, casters and receivers alike; shadows are assumed to
        /// reach no lower than this.
        /// </summary>
        private double sceneMinWorldY;

        /// <summary>
        /// Inclusive pixel rectangle the camera pass is clipped to; min greater than max means
        /// nothing on screen can be shadowed.
        /// </summary>
        private int scissorMinX, scissorMaxX, scissorMinY, scissorMaxY;

        private readonly Stopwatch phaseClock = new Stopwatch();

        /// <summary>
        /// Number of camera fragments written with non-zero alpha in the last frame; a pixel
        /// overdrawn by a nearer shadowed fragment is counted again.
        /// </summary>
        public int LastShadowedPixelCount { get; private set; }
        public double LastClearMs { get; private set; }
        public double LastLightMs { get; private set; }
        public double LastCameraMs { get; private set; }
        public int LastScissorWidth { get; private set; }
        public int LastScissorHeight { get; private set; }

        /// <summary>
        /// Returns the shared pixels array, which is overwritten by the next call with the same
        /// size, or a new empty array for unusable input. If there are no casters, or the scissor
        /// is empty, the cleared buffer comes back with all alpha zero.
        /// </summary>
        public byte[] Render(IList<ShadowTriangle> triangles, PerspectiveCamera camera, Vector3D direction, int renderWidth, int renderHeight)
        {
            // An early return here leaves the Last* timing and count properties holding the
            // previous frame's values.
            if (triangles == null || triangles.Count == 0 || camera == null || renderWidth < 2 || renderHeight < 2) return new byte[0];
            LastClearMs = 0.0; LastLightMs = 0.0; LastCameraMs = 0.0;
            LastScissorWidth = 0; LastScissorHeight = 0;
            // Buffers are reused while the size stays the same, so only a size change allocates
            // new ones.
            EnsureBuffers(renderWidth, renderHeight);
            phaseClock.Restart();
            ClearBuffers();
            LastClearMs = phaseClock.Elapsed.TotalMilliseconds;
            BuildLightBasis(direction);
            // With no casters the light bounds stay infinite, so both passes are skipped.
            if (!FindLightBounds(triangles)) return pixels;

            // Pass 1: light-space depth of the casting triangles. Light-facing triangles are culled:
            // they receive the light, so their depth cannot gate another shadow.
            phaseClock.Restart();
            for (int index = 0; index < triangles.Count; index++)
            {
                ShadowTriangle triangle = triangles[index];
                if (!triangle.Casts) continue;
                // lightForward is the direction the light travels, so a negative dot product means
                // the normal points back toward the light; only those caster triangles are written
                // into the map.
                if (Vector3D.DotProduct(triangle.Normal, lightForward) >= 0.0) continue;
                RasterizeLightTriangle(triangle);
            }
            LastLightMs = phaseClock.Elapsed.TotalMilliseconds;

            // Camera basis from the perspective camera.
            Vector3D cameraForward = camera.LookDirection;
            // A zero-length look direction would normalise to NaN, so a fixed forward is used in
            // its place.
            if (cameraForward.LengthSquared < 0.000001) cameraForward = new Vector3D(0.0, 0.0, 1.0);
            cameraForward.Normalize();
            Vector3D cameraUp = camera.UpDirection;
            if (cameraUp.LengthSquared < 0.000001) cameraUp = new Vector3D(0.0, 1.0, 0.0);
            cameraUp.Normalize();
            // Right and up are rebuilt so the three camera axes are orthonormal even when
            // UpDirection is not perpendicular to the look direction; a parallel up gives a zero
            // cross product and falls back to the X axis.
            Vector3D cameraRight = Vector3D.CrossProduct(cameraForward, cameraUp);
            if (cameraRight.LengthSquared < 0.000001) cameraRight = new Vector3D(1.0, 0.0, 0.0);
            cameraRight.Normalize();
            cameraUp = Vector3D.CrossProduct(cameraRight, cameraForward);
            cameraUp.Normalize();
            // FieldOfView is in degrees and spans the horizontal, so FOV/2 in radians is
            // FOV·π/360; for 58° tanHalfX ≈ 0.554.
            double tanHalfX = Math.Tan(camera.FieldOfView * Math.PI / 360.0);
            // The vertical half-angle tangent is divided by the aspect ratio: at 200×120 this is
            // 0.554 / 1.667 ≈ 0.333.
            double tanHalfY = tanHalfX / ((double)renderWidth / renderHeight);
            BuildScissor(camera.Position, cameraRight, cameraUp, cameraForward, tanHalfX, tanHalfY);
            // An empty scissor means the caster box and its projected shadow lie wholly off
            // screen, so the camera pass is skipped.
            if (scissorMinX > scissorMaxX || scissorMinY > scissorMaxY) return pixels;
            LastScissorWidth = scissorMaxX - scissorMinX + 1;
            LastScissorHeight = scissorMaxY - scissorMinY + 1;

            // Pass 2: rasterise the same triangles through the camera and look up each covered
            // fragment of the nearest surface in the light map.
            phaseClock.Restart();
            for (int index = 0; index < triangles.Count; index++)
            {
                ShadowTriangle triangle = triangles[index];
                ScreenVertex projectedA, projectedB, projectedC;
                // A triangle is dropped as a whole if any of its vertices is at or inside the 0.12
                // near distance; it then neither writes depth nor receives a shadow.
                if (!ProjectToCamera(triangle.A, camera.Position, cameraRight, cameraUp, cameraForward, tanHalfX, tanHalfY, out projectedA)) continue;
                if (!ProjectToCamera(triangle.B, camera.Position, cameraRight, cameraUp, cameraForward, tanHalfX, tanHalfY, out projectedB)) continue;
                if (!ProjectToCamera(triangle.C, camera.Position, cameraRight, cameraUp, cameraForward, tanHalfX, tanHalfY, out projectedC)) continue;
                // Receivers outside the light map's extent still write camera depth, so they hide
                // shadows behind them, but they get zero alpha.
                bool shadowable = OverlapsLightBounds(triangle);
                RasterizeCameraTriangle(projectedA, projectedB, projectedC, triangle.Normal, shadowable);
            }
            LastCameraMs = phaseClock.Elapsed.TotalMilliseconds;
            return pixels;
        }

        /// <summary>
        /// The light map has a fixed size and is created on first use only; the camera buffers are
        /// reallocated whenever either render dimension changes.
        /// </summary>
        private void EnsureBuffers(int renderWidth, int renderHeight)
        {
            if (lightDepth == null) lightDepth = new float[ShadowMapSize * ShadowMapSize];
            if (width == renderWidth && height == renderHeight && cameraDepth != null && pixels != null) return;
            width = renderWidth;
            height = renderHeight;
            cameraDepth = new float[width * height];
            pixels = new byte[width * height * 4];
        }

        private void ClearBuffers()
        {
            // Positive infinity means no caster covers the texel, so the comparison in
            // ShadowFraction never counts it as shadowed.
            for (int index = 0; index < lightDepth.Length; index++) lightDepth[index] = float.PositiveInfinity;
            // Zero in the 1/depth buffer means empty, so any fragment with positive 1/depth wins
            // the first depth test.
            Array.Clear(cameraDepth, 0, cameraDepth.Length);
            Array.Clear(pixels, 0, pixels.Length);
            LastShadowedPixelCount = 0;
        }

        /// <summary>
        /// Builds an orthonormal light frame: forward is the travel direction, and right and up
        /// span the map plane.
        /// </summary>
        private void BuildLightBasis(Vector3D direction)
        {
            lightForward = direction;
            // A zero direction falls back to a fixed downward-slanting light rather than dividing
            // by zero in Normalize.
            if (lightForward.LengthSquared < 0.000001) lightForward = new Vector3D(0.4, -0.8, -0.4);
            lightForward.Normalize();
            // When the light is within about 16° of vertical, crossing with the Y axis would give
            // a near-zero vector, so the X axis is used as the reference instead.
            Vector3D reference = Math.Abs(lightForward.Y) > 0.96 ? new Vector3D(1.0, 0.0, 0.0) : new Vector3D(0.0, 1.0, 0.0);
            lightRight = Vector3D.CrossProduct(reference, lightForward);
            lightRight.Normalize();
            // forward × right is already unit length for perpendicular unit vectors; the second
            // Normalize only removes rounding drift.
            lightUp = Vector3D.CrossProduct(lightForward, lightRight);
            lightUp.Normalize();
        }

        /// <summary>
        /// Scans every triangle once: all vertices lower sceneMinWorldY, while only caster vertices
        /// set the light-space extent and the world caster box. Returns false when no triangle
        /// casts.
        /// </summary>
        private bool FindLightBounds(IList<ShadowTriangle> triangles)
        {
            lightMinX = double.PositiveInfinity; lightMaxX = double.NegativeInfinity;
            lightMinY = double.PositiveInfinity; lightMaxY = double.NegativeInfinity;
            casterMinWorldX = double.PositiveInfinity; casterMaxWorldX = double.NegativeInfinity;
            casterMinWorldY = double.PositiveInfinity; casterMaxWorldY = double.NegativeInfinity;
            casterMinWorldZ = double.PositiveInfinity; casterMaxWorldZ = double.NegativeInfinity;
            sceneMinWorldY = double.PositiveInfinity;
            bool anyCaster = false;
            for (int index = 0; index < triangles.Count; index++)
            {
                ShadowTriangle triangle = triangles[index];
                ExpandSceneBounds(triangle.A);
                ExpandSceneBounds(triangle.B);
                ExpandSceneBounds(triangle.C);
                if (!triangle.Casts) continue;
                anyCaster = true;
                ExpandLightBounds(triangle.A); ExpandLightBounds(triangle.B); ExpandLightBounds(triangle.C);
                ExpandCasterWorldBounds(triangle.A); ExpandCasterWorldBounds(triangle.B); ExpandCasterWorldBounds(triangle.C);
            }
            if (!anyCaster) return false;
            // A caster seen edge-on along the light gives near-zero extent, which would make
            // lightToMap divide by zero or blow up; the extent is forced to at least 0.1.
            if (lightMaxX - lightMinX < 0.1) lightMaxX = lightMinX + 0.1;
            if (lightMaxY - lightMinY < 0.1) lightMaxY = lightMinY + 0.1;
            // The 0.75 world-unit border keeps 3×3 filter taps at the edge of a caster inside the
            // map.
            double padding = 0.75;
            lightMinX -= padding; lightMaxX += padding;
            lightMinY -= padding; lightMaxY += padding;
            // Example: a padded extent of 10 by 6 gives texelWorldSize 10/512 ≈ 0.0195, the larger
            // per-axis texel size.
            texelWorldSize = Math.Max((lightMaxX - lightMinX) / ShadowMapSize, (lightMaxY - lightMinY) / ShadowMapSize);
            // Using 511 instead of 512 maps lightMin to texel 0 and lightMax exactly to texel 511,
            // so every caster vertex lands inside the map.
            lightToMapX = (ShadowMapSize - 1) / (lightMaxX - lightMinX);
            lightToMapY = (ShadowMapSize - 1) / (lightMaxY - lightMinY);
            return true;
        }

        private void ExpandLightBounds(Point3D point)
        {
            double x = Dot(point, lightRight), y = Dot(point, lightUp);
            lightMinX = Math.Min(lightMinX, x); lightMaxX = Math.Max(lightMaxX, x);
            lightMinY = Math.Min(lightMinY, y); lightMaxY = Math.Max(lightMaxY, y);
        }

        private void ExpandCasterWorldBounds(Point3D point)
        {
            casterMinWorldX = Math.Min(casterMinWorldX, point.X); casterMaxWorldX = Math.Max(casterMaxWorldX, point.X);
            casterMinWorldY = Math.Min(casterMinWorldY, point.Y); casterMaxWorldY = Math.Max(casterMaxWorldY, point.Y);
            casterMinWorldZ = Math.Min(casterMinWorldZ, point.Z); casterMaxWorldZ = Math.Max(casterMaxWorldZ, point.Z);
        }

        private void ExpandSceneBounds(Point3D point)
        {
            sceneMinWorldY = Math.Min(sceneMinWorldY, point.Y);
        }

        // The camera scissor: the eight corners of the caster box plus the same corners moved along
        // the light down to the lowest point of the scene are projected, and the screen rectangle
        // around them (grown by one pixel) bounds every pixel a shadow can reach.
        private void BuildScissor(Point3D cameraPosition, Vector3D cameraRight, Vector3D cameraUp, Vector3D cameraForward, double tanHalfX, double tanHalfY)
        {
            scissorMinX = width; scissorMaxX = -1;
            scissorMinY = height; scissorMaxY = -1;
            // Vertical drop from the top of the casters to the lowest scene point; this is the
            // farthest a shadow has to fall.
            double casterSpan = casterMaxWorldY - sceneMinWorldY;
            double maxTravel = 0.0;
            // Dividing by the downward component turns the drop into a distance along the light: a
            // drop of 4 with lightForward.Y = −0.685 gives about 5.84. If the light is not going
            // down, there is no travel and only the box itself bounds the scissor.
            if (casterSpan > 0.0 && lightForward.Y < -0.000001) maxTravel = casterSpan / -lightForward.Y;
            // The cap keeps a nearly horizontal light from pushing the projected corners out to
            // huge screen coordinates.
            if (maxTravel > 400.0) maxTravel = 400.0;
            Vector3D travel = lightForward * maxTravel;
            bool anyInFront = false;
            // Bits 0–2 of mask pick the min or max of each axis for the eight box corners; bit 3
            // moves that corner along the light, giving 16 points in all.
            for (int mask = 0; mask < 16; mask++)
            {
                Point3D corner = new Point3D(
                    (mask & 1) == 0 ? casterMinWorldX : casterMaxWorldX,
                    (mask & 2) == 0 ? casterMinWorldY : casterMaxWorldY,
                    (mask & 4) == 0 ? casterMinWorldZ : casterMaxWorldZ);
                // Point3D + Vector3D gives a translated point.
                if ((mask & 8) != 0) corner = corner + travel;
                ScreenVertex projected;
                if (!ProjectToCamera(corner, cameraPosition, cameraRight, cameraUp, cameraForward, tanHalfX, tanHalfY, out projected))
                {
                    // A corner behind the near plane cannot be projected, which makes the rectangle
                    // unbounded on screen, so the whole frame is used.
                    scissorMinX = 0; scissorMaxX = width - 1;
                    scissorMinY = 0; scissorMaxY = height - 1;
                    return;
                }
                anyInFront = true;
                if (projected.X < scissorMinX) scissorMinX = (int)Math.Floor(projected.X);
                if (projected.X > scissorMaxX) scissorMaxX = (int)Math.Ceiling(projected.X);
                if (projected.Y < scissorMinY) scissorMinY = (int)Math.Floor(projected.Y);
                if (projected.Y > scissorMaxY) scissorMaxY = (int)Math.Ceiling(projected.Y);
            }
            // The loop either returns early or projects all 16 corners, so this test passes
            // whenever it is reached.
            if (!anyInFront) return;
            // The rectangle is grown by one pixel to cover rounding at the edges, then clamped to
            // the frame. A rectangle wholly off one side ends up with min greater than max, which
            // Render treats as empty.
            scissorMinX = Math.Max(0, scissorMinX - 1);
            scissorMinY = Math.Max(0, scissorMinY - 1);
            scissorMaxX = Math.Min(width - 1, scissorMaxX + 1);
            scissorMaxY = Math.Min(height - 1, scissorMaxY + 1);
        }

        private LightVertex ToLightVertex(Point3D point)
        {
            // Maps a world point to light-map texel coordinates, with Y flipped so lightMaxY is
            // row 0, and to depth along the light, where a smaller Z is nearer the light source.
            return new LightVertex
            {
                X = (Dot(point, lightRight) - lightMinX) * lightToMapX,
                Y = (lightMaxY - Dot(point, lightUp)) * lightToMapY,
                Z = Dot(point, lightForward)
            };
        }

        /// <summary>
        /// Writes the minimum light-space depth of one triangle into the map by scanning its
        /// clamped bounding box and testing each texel centre with incremental barycentric weights.
        /// </summary>
        private void RasterizeLightTriangle(ShadowTriangle triangle)
        {
            LightVertex a = ToLightVertex(triangle.A);
            LightVertex b = ToLightVertex(triangle.B);
            LightVertex c = ToLightVertex(triangle.C);
            // Twice the signed area; dividing by it normalises the edge functions, so either
            // winding gives positive weights inside and no triangle is culled by winding here.
            double area = Edge(a.X, a.Y, b.X, b.Y, c.X, c.Y);
            // Degenerate triangles, which include casters seen exactly edge-on from the light,
            // would divide by zero and are skipped.
            if (Math.Abs(area) < 0.000001) return;
            // Clamping to 0..511 means texels outside the map are never written, even if a vertex
            // maps beyond it.
            int minX = ClampFloor(Math.Min(a.X, Math.Min(b.X, c.X)), ShadowMapSize);
            int maxX = ClampCeiling(Math.Max(a.X, Math.Max(b.X, c.X)), ShadowMapSize);
            int minY = ClampFloor(Math.Min(a.Y, Math.Min(b.Y, c.Y)), ShadowMapSize);
            int maxY = ClampCeiling(Math.Max(a.Y, Math.Max(b.Y, c.Y)), ShadowMapSize);
            // The step values are how much each normalised edge weight changes per pixel in x (dx)
            // and per row in y (dy), so the inner loop only needs additions.
            double inverseArea = 1.0 / area;
            double dxBc = (c.Y - b.Y) * inverseArea, dyBc = (b.X - c.X) * inverseArea;
            double dxCa = (a.Y - c.Y) * inverseArea, dyCa = (c.X - a.X) * inverseArea;
            // Weights are sampled at texel centres, offset by half a texel from the integer
            // corner.
            double sampleX = minX + 0.5, sampleY = minY + 0.5;
            // wBc is the weight of vertex a, the edge opposite it, and wCa is the weight of b; the
            // weight of c follows because the three sum to one.
            double wBcRow = Edge(b.X, b.Y, c.X, c.Y, sampleX, sampleY) * inverseArea;
            double wCaRow = Edge(c.X, c.Y, a.X, a.Y, sampleX, sampleY) * inverseArea;
            for (int py = minY; py <= maxY; py++)
            {
                double wBc = wBcRow, wCa = wCaRow;
                int row = py * ShadowMapSize;
                for (int px = minX; px <= maxX; px++)
                {
                    // At each texel the weights of a, b and c add up to one, so the third is
                    // derived instead of stepped.
                    double wAb = 1.0 - wBc - wCa;
                    // The small negative tolerance lets texels lying exactly on a shared edge
                    // belong to both triangles; keeping the minimum makes that double write
                    // harmless.
                    if (wBc >= -0.00001 && wCa >= -0.00001 && wAb >= -0.00001)
                    {
                        // Light-space depth is linear under this orthographic map, so a plain
                        // barycentric blend is exact.
                        float depth = (float)(wBc * a.Z + wCa * b.Z + wAb * c.Z);
                        int index = row + px;
                        if (depth < lightDepth[index]) lightDepth[index] = depth;
                    }
                    wBc += dxBc; wCa += dxCa;
                }
                wBcRow += dyBc; wCaRow += dyCa;
            }
        }

        /// <summary>
        /// Returns false when the point is at or inside 0.12 units of depth. Otherwise it writes
        /// pixel coordinates with the origin at the top-left, Y growing downward, the view depth,
        /// and the world point used later for light lookups.
        /// </summary>
        private bool ProjectToCamera(Point3D world, Point3D cameraPosition, Vector3D cameraRight, Vector3D cameraUp, Vector3D cameraForward, double tanHalfX, double tanHalfY, out ScreenVertex vertex)
        {
            Vector3D delta = world - cameraPosition;
            double depth = Vector3D.DotProduct(delta, cameraForward);
            vertex = new ScreenVertex();
            if (depth <= 0.12) return false;
            double cx = Vector3D.DotProduct(delta, cameraRight);
            double cy = Vector3D.DotProduct(delta, cameraUp);
            // Normalised device X in −1..1 is moved to 0..width: a point on the view axis lands at
            // width/2, and one at cx = depth·tanHalfX lands at the right edge.
            vertex.X = (cx / (depth * tanHalfX) + 1.0) * 0.5 * width;
            // Y is flipped so that positive camera-up maps toward row 0.
            vertex.Y = (1.0 - cy / (depth * tanHalfY)) * 0.5 * height;
            vertex.Z = depth;
            vertex.World = world;
            return true;
        }

        // A triangle whose light-space bounding box misses the map bounds cannot receive a shadow.
        private bool OverlapsLightBounds(ShadowTriangle triangle)
        {
            // The test compares projections on lightRight and lightUp against the padded map
            // extent; depth along the light is not tested, so a triangle in front of the casters
            // can still pass.
            double ax = Dot(triangle.A, lightRight), bx = Dot(triangle.B, lightRight), cx = Dot(triangle.C, lightRight);
            if (Math.Min(ax, Math.Min(bx, cx)) > lightMaxX) return false;
            if (Math.Max(ax, Math.Max(bx, cx)) < lightMinX) return false;
            double ay = Dot(triangle.A, lightUp), by = Dot(triangle.B, lightUp), cy = Dot(triangle.C, lightUp);
            if (Math.Min(ay, Math.Min(by, cy)) > lightMaxY) return false;
            if (Math.Max(ay, Math.Max(by, cy)) < lightMinY) return false;
            return true;
        }

        private void RasterizeCameraTriangle(ScreenVertex a, ScreenVertex b, ScreenVertex c, Vector3D normal, bool shadowable)
        {
            // Draws one camera triangle into the 1/depth buffer inside the scissor. For each
            // fragment that wins the depth test, it either clears alpha or writes the filtered
            // shadow alpha.
            double area = Edge(a.X, a.Y, b.X, b.Y, c.X, c.Y);
            if (Math.Abs(area) < 0.000001) return;
            // Facing is the cosine between the normal and the direction toward the light; it is 1
            // when the surface faces the light head-on and zero or less when it faces away.
            double facing = -Vector3D.DotProduct(normal, lightForward);
            // Surfaces turned away from the light get no shadow alpha. The strength ramps up to
            // full at a cosine of 0.35: facing 0.175 gives 0.5, while ground lit by (0.62, −0.78,
            // −0.55) has facing ≈ 0.685 and gets 1.
            double shadowAmount = facing <= 0.0 || !shadowable ? 0.0 : Math.Min(1.0, facing / 0.35);
            int minX = ClampFloor(Math.Min(a.X, Math.Min(b.X, c.X)), width);
            int maxX = ClampCeiling(Math.Max(a.X, Math.Max(b.X, c.X)), width);
            int minY = ClampFloor(Math.Min(a.Y, Math.Min(b.Y, c.Y)), height);
            int maxY = ClampCeiling(Math.Max(a.Y, Math.Max(b.Y, c.Y)), height);
            // Clipping the box to the scissor limits the pixels tested to the area shadows can
            // reach; triangles outside it write no camera depth at all.
            if (minX < scissorMinX) minX = scissorMinX;
            if (maxX > scissorMaxX) maxX = scissorMaxX;
            if (minY < scissorMinY) minY = scissorMinY;
            if (maxY > scissorMaxY) maxY = scissorMaxY;
            if (minX > maxX || minY > maxY) return;
            double inverseArea = 1.0 / area;
            double dxBc = (c.Y - b.Y) * inverseArea, dyBc = (b.X - c.X) * inverseArea;
            double dxCa = (a.Y - c.Y) * inverseArea, dyCa = (c.X - a.X) * inverseArea;
            double sampleX = minX + 0.5, sampleY = minY + 0.5;
            double wBcRow = Edge(b.X, b.Y, c.X, c.Y, sampleX, sampleY) * inverseArea;
            double wCaRow = Edge(c.X, c.Y, a.X, a.Y, sampleX, sampleY) * inverseArea;
            // Perspective-correct interpolation: attributes are divided by depth at the vertices,
            // 1/depth is interpolated, and the result is reciprocated only where it is needed.
            double invZa = 1.0 / a.Z, invZb = 1.0 / b.Z, invZc = 1.0 / c.Z;
            // Light-map coordinates and light depth are computed at each vertex and divided by the
            // camera depth, so the screen-space blends below can be turned back into
            // perspective-correct values.
            double lightAX = (Dot(a.World, lightRight) - lightMinX) * lightToMapX * invZa;
            double lightBX = (Dot(b.World, lightRight) - lightMinX) * lightToMapX * invZb;
            double lightCX = (Dot(c.World, lightRight) - lightMinX) * lightToMapX * invZc;
            double lightAY = (lightMaxY - Dot(a.World, lightUp)) * lightToMapY * invZa;
            double lightBY = (lightMaxY - Dot(b.World, lightUp)) * lightToMapY * invZb;
            double lightCY = (lightMaxY - Dot(c.World, lightUp)) * lightToMapY * invZc;
            // Light-space depth of each vertex, also pre-divided by camera depth.
            double depthA = Dot(a.World, lightForward) * invZa;
            double depthB = Dot(b.World, lightForward) * invZb;
            double depthC = Dot(c.World, lightForward) * invZc;
            // Grazing surfaces need more bias. The factor is 1/facing, with facing floored at 0.12
            // and the result capped at 4. For facing 0.685 the factor is ≈ 1.46, which with
            // texelWorldSize 0.02 gives bias 0.02·1.6·1.46 ≈ 0.047.
            double slopeScale = Math.Min(4.0, 1.0 / Math.Max(0.12, facing));
            double bias = Math.Max(MinimumDepthBias, texelWorldSize * DepthBiasTexels * slopeScale);
            // This is constant per triangle, so each fragment needs only one multiply by its
            // shadowed fraction.
            double alphaScale = MaximumAlpha * shadowAmount;
            for (int py = minY; py <= maxY; py++)
            {
                double wBc = wBcRow, wCa = wCaRow;
                int row = py * width;
                for (int px = minX; px <= maxX; px++)
                {
                    double wAb = 1.0 - wBc - wCa;
                    if (wBc >= -0.00001 && wCa >= -0.00001 && wAb >= -0.00001)
                    {
                        // 1/depth is linear in screen space, so it is blended directly with the
                        // barycentric weights.
                        double invDepth = wBc * invZa + wCa * invZb + wAb * invZc;
                        if (invDepth > 0.0000001)
                        {
                            // The buffer keeps 1/depth, so the nearest surface has the largest value.
                            float depth = (float)invDepth;
                            int cameraIndex = row + px;
                            // The strict comparison keeps the first writer when a shared edge
                            // gives the same depth twice.
                            if (depth > cameraDepth[cameraIndex])
                            {
                                cameraDepth[cameraIndex] = depth;
                                int pixelIndex = cameraIndex * 4;
                                // A nearer unshadowed surface must clear any alpha left by a
                                // farther shadowed one it now hides.
                                if (shadowAmount <= 0.0)
                                {
                                    if (pixels[pixelIndex + 3] != 0) pixels[pixelIndex + 3] = 0;
                                }
                                else
                                {
                                    // Reciprocating the blended 1/depth recovers the
                                    // perspective-correct camera depth, which undoes the
                                    // per-vertex division of the light attributes.
                                    double fragmentDepth = 1.0 / invDepth;
                                    double mapX = (wBc * lightAX + wCa * lightBX + wAb * lightCX) * fragmentDepth;
                                    double mapY = (wBc * lightAY + wCa * lightBY + wAb * lightCY) * fragmentDepth;
                                    // The bias is subtracted so a surface compared with its own
                                    // stored depth does not count as lying behind itself.
                                    double worldDepth = (wBc * depthA + wCa * depthB + wAb * depthC) * fragmentDepth - bias;
                                    double shadowedFraction = ShadowFraction(mapX, mapY, worldDepth);
                                    // Rounded to the nearest byte: with shadowAmount 1 and 5 of 9
                                    // taps shadowed, 60·0.556 + 0.5 = 33.8 gives 33.
                                    byte alpha = (byte)(alphaScale * shadowedFraction + 0.5);
                                    pixels[pixelIndex + 3] = alpha;
                                    // Zero-alpha fragments are not counted, so a lit fragment on a
                                    // shadowable surface adds nothing.
                                    if (alpha > 0) LastShadowedPixelCount++;
                                }
                            }
                        }
                    }
                    wBc += dxBc; wCa += dxCa;
                }
                wBcRow += dyBc; wCaRow += dyCa;
            }
        }

        // 3x3 stored-depth comparison around the sample, averaged over the taps inside the map.
        private double ShadowFraction(double mapX, double mapY, double worldDepth)
        {
            // Returns the fraction of up to nine texels around the sample whose stored depth is
            // nearer the light than worldDepth. This fraction softens the shadow edge.
            int centreX = (int)Math.Floor(mapX);
            int centreY = (int)Math.Floor(mapY);
            // The 3×3 window is clamped to the map. At a map corner only 2×2 = 4 taps remain, and
            // the divisor is the count of taps actually read.
            int minX = centreX - 1 > 0 ? centreX - 1 : 0;
            int maxX = centreX + 1 < ShadowMapSize - 1 ? centreX + 1 : ShadowMapSize - 1;
            int minY = centreY - 1 > 0 ? centreY - 1 : 0;
            int maxY = centreY + 1 < ShadowMapSize - 1 ? centreY + 1 : ShadowMapSize - 1;
            // A sample more than one texel outside the map gives an empty window, for example
            // centreX = −5 gives 0..−4 and centreX = 600 gives 599..511, and is treated as
            // unshadowed.
            if (minX > maxX || minY > maxY) return 0.0;
            int shadowedTaps = 0;
            int taps = 0;
            for (int ty = minY; ty <= maxY; ty++)
            {
                int row = ty * ShadowMapSize;
                for (int tx = minX; tx <= maxX; tx++)
                {
                    taps++;
                    // Untouched texels hold positive infinity, so they never add to the count.
                    if (worldDepth > lightDepth[row + tx]) shadowedTaps++;
                }
            }
            // The window is never empty at this point, so this guard does not trigger on the
            // clamped ranges above.
            if (taps == 0) return 0.0;
            return (double)shadowedTaps / taps;
        }

        /// <summary>
        /// Projects a point treated as a vector from the world origin onto an axis.
        /// </summary>
        private static double Dot(Point3D point, Vector3D axis)
        {
            return point.X * axis.X + point.Y * axis.Y + point.Z * axis.Z;
        }

        /// <summary>
        /// Twice the signed area of triangle a, b, p; its sign tells which side of a→b the point p
        /// lies on.
        /// </summary>
        private static double Edge(double ax, double ay, double bx, double by, double px, double py)
        {
            return (px - ax) * (by - ay) - (py - ay) * (bx - ax);
        }

        /// <summary>
        /// Floors and clamps to a valid index 0..size−1; ClampCeiling rounds up and clamps the same
        /// way. Together they give inclusive pixel ranges.
        /// </summary>
        private static int ClampFloor(double value, int size)
        {
            return Math.Max(0, Math.Min(size - 1, (int)Math.Floor(value)));
        }

        private static int ClampCeiling(double value, int size)
        {
            return Math.Max(0, Math.Min(size - 1, (int)Math.Ceiling(value)));
        }

        /// <summary>
        /// Writes diagnostics to the console: texel size, shadowed count and an alpha row for a box
        /// standing on the ground, then timings at five frame sizes.
        /// </summary>
        public static void Probe()
        {
            List<ShadowTriangle> contactScene = new List<ShadowTriangle>();
            Vector3D up = new Vector3D(0.0, 1.0, 0.0);
            AddQuad(contactScene, new Point3D(-8.0, 0.0, -8.0), new Point3D(8.0, 0.0, -8.0), new Point3D(8.0, 0.0, 8.0), new Point3D(-8.0, 0.0, 8.0), up, false);
            AddBoxCaster(contactScene, 0.0, 0.0, 0.0, 1.0, 2.0, 1.0);
            // The camera looks straight down, so UpDirection is set to +Z; an up of +Y would be
            // parallel to the look direction.
            PerspectiveCamera topCamera = new PerspectiveCamera();
            topCamera.Position = new Point3D(0.0, 20.0, 0.0);
            topCamera.LookDirection = new Vector3D(0.0, -1.0, 0.0);
            topCamera.UpDirection = new Vector3D(0.0, 0.0, 1.0);
            topCamera.FieldOfView = 58.0;
            int probeWidth = 200;
            int probeHeight = 200;
            ShadowMapRenderer contactRenderer = new ShadowMapRenderer();
            byte[] contactPixels = contactRenderer.Render(contactScene, topCamera, new Vector3D(0.62, -0.78, -0.55), probeWidth, probeHeight);
            // texelWorldSize is private but can be read here because Probe is a member of the same
            // class.
            Console.WriteLine("texel world size: " + contactRenderer.texelWorldSize.ToString("F5", CultureInfo.InvariantCulture));
            Console.WriteLine("shadowed pixels: " + contactRenderer.LastShadowedPixelCount);
            // Prints the alpha bytes of columns 60..139 on the middle row, across the box and its
            // shadow.
            int contactRow = probeHeight / 2;
            StringBuilder alphaRow = new StringBuilder();
            for (int x = 60; x < 140; x++)
            {
                alphaRow.Append(contactPixels[(contactRow * probeWidth + x) * 4 + 3]).Append(' ');
            }
            Console.WriteLine("alpha across contact row:");
            Console.WriteLine(alphaRow.ToString());

            List<ShadowTriangle> timingScene = new List<ShadowTriangle>();
            AddSubdividedGround(timingScene, 8.0, 8);
            for (int block = 0; block < 6; block++)
            {
                AddBoxCaster(timingScene, block * 0.4, 0.5 + block * 0.3, 0.0, 0.8, 1.0, 0.5);
            }
            PerspectiveCamera viewCamera = new PerspectiveCamera();
            viewCamera.Position = new Point3D(0.0, 7.0, -10.0);
            viewCamera.LookDirection = new Vector3D(0.0, -5.0, 10.0);
            viewCamera.UpDirection = new Vector3D(0.0, 1.0, 0.0);
            viewCamera.FieldOfView = 58.0;
            Console.WriteLine("triangles: " + timingScene.Count);
            int[] widths = new int[] { 720, 960, 1280, 1536, 1920 };
            int[] heights = new int[] { 450, 540, 720, 864, 1080 };
            for (int size = 0; size < widths.Length; size++)
            {
                int frameWidth = widths[size];
                int frameHeight = heights[size];
                ShadowMapRenderer renderer = new ShadowMapRenderer();
                renderer.Render(timingScene, viewCamera, new Vector3D(0.62, -0.78, -0.55), frameWidth, frameHeight);
                // The untimed render above allocates the buffers and warms up the code, so the ten
                // timed runs measure steady-state frames only. The phase timings printed afterward
                // are from the last run only.
                DateTime started = DateTime.UtcNow;
                int runs = 10;
                for (int run = 0; run < runs; run++)
                {
                    renderer.Render(timingScene, viewCamera, new Vector3D(0.62, -0.78, -0.55), frameWidth, frameHeight);
                }
                // The wall-clock average includes all three phases plus setup, so it can exceed
                // the sum of the per-phase figures.
                double averageMs = (DateTime.UtcNow - started).TotalMilliseconds / runs;
                Console.WriteLine(frameWidth + "x" + frameHeight + ": " + averageMs.ToString("F2", CultureInfo.InvariantCulture)
                    + " ms (clear " + renderer.LastClearMs.ToString("F2", CultureInfo.InvariantCulture)
                    + ", light " + renderer.LastLightMs.ToString("F2", CultureInfo.InvariantCulture)
                    + ", camera " + renderer.LastCameraMs.ToString("F2", CultureInfo.InvariantCulture)
                    + ", scissor " + renderer.LastScissorWidth + "x" + renderer.LastScissorHeight + ")");
            }
        }

        /// <summary>
        /// Splits quad a-b-c-d into triangles (a, b, c) and (a, c, d) with the given normal; the
        /// normal is not derived from the winding.
        /// </summary>
        private static void AddQuad(List<ShadowTriangle> triangles, Point3D a, Point3D b, Point3D c, Point3D d, Vector3D normal, bool casts)
        {
            triangles.Add(new ShadowTriangle(a, b, c, normal, casts));
            triangles.Add(new ShadowTriangle(a, c, d, normal, casts));
        }

        /// <summary>
        /// Builds a flat grid at Y = 0 from −half to +half in X and Z: 8 divisions of half 8 gives
        /// 64 quads of side 2, which is 128 triangles.
        /// </summary>
        private static void AddSubdividedGround(List<ShadowTriangle> triangles, double half, int divisions)
        {
            Vector3D up = new Vector3D(0.0, 1.0, 0.0);
            double step = half * 2.0 / divisions;
            for (int row = 0; row < divisions; row++)
            {
                for (int column = 0; column < divisions; column++)
                {
                    double x = -half + column * step;
                    double z = -half + row * step;
                    AddQuad(triangles, new Point3D(x, 0.0, z), new Point3D(x + step, 0.0, z), new Point3D(x + step, 0.0, z + step), new Point3D(x, 0.0, z + step), up, false);
                }
            }
        }

        /// <summary>
        /// Adds the six faces of an axis-aligned box given by its centre and half extents, 12
        /// casting triangles with outward normals. Six boxes plus the 128-triangle ground make 200
        /// triangles in the timing scene.
        /// </summary>
        private static void AddBoxCaster(List<ShadowTriangle> triangles, double cx, double cy, double cz, double halfX, double halfY, double halfZ)
        {
            double minX = cx - halfX, maxX = cx + halfX;
            double minY = cy - halfY, maxY = cy + halfY;
            double minZ = cz - halfZ, maxZ = cz + halfZ;
            AddQuad(triangles, new Point3D(minX, maxY, minZ), new Point3D(maxX, maxY, minZ), new Point3D(maxX, maxY, maxZ), new Point3D(minX, maxY, maxZ), new Vector3D(0.0, 1.0, 0.0), true);
            AddQuad(triangles, new Point3D(minX, minY, maxZ), new Point3D(maxX, minY, maxZ), new Point3D(maxX, minY, minZ), new Point3D(minX, minY, minZ), new Vector3D(0.0, -1.0, 0.0), true);
            AddQuad(triangles, new Point3D(minX, minY, minZ), new Point3D(maxX, minY, minZ), new Point3D(maxX, maxY, minZ), new Point3D(minX, maxY, minZ), new Vector3D(0.0, 0.0, -1.0), true);
            AddQuad(triangles, new Point3D(maxX, minY, maxZ), new Point3D(minX, minY, maxZ), new Point3D(minX, maxY, maxZ), new Point3D(maxX, maxY, maxZ), new Vector3D(0.0, 0.0, 1.0), true);
            AddQuad(triangles, new Point3D(minX, minY, maxZ), new Point3D(minX, minY, minZ), new Point3D(minX, maxY, minZ), new Point3D(minX, maxY, maxZ), new Vector3D(-1.0, 0.0, 0.0), true);
            AddQuad(triangles, new Point3D(maxX, minY, minZ), new Point3D(maxX, minY, maxZ), new Point3D(maxX, maxY, maxZ), new Point3D(maxX, maxY, minZ), new Vector3D(1.0, 0.0, 0.0), true);
        }

        /// <summary>
        /// Renders three 200×120 scenes and returns true only if each shadow count and alpha
        /// distribution matches what the renderer should give.
        /// </summary>
        public static bool SelfTest()
        {
            List<ShadowTriangle> scene = new List<ShadowTriangle>();
            Vector3D up = new Vector3D(0.0, 1.0, 0.0);
            Point3D groundA = new Point3D(-5.0, 0.0, -5.0);
            Point3D groundB = new Point3D(5.0, 0.0, -5.0);
            Point3D groundC = new Point3D(5.0, 0.0, 5.0);
            Point3D groundD = new Point3D(-5.0, 0.0, 5.0);
            // The ground quad is split by hand and not with AddQuad; only the given up normal
            // affects shading.
            scene.Add(new ShadowTriangle(groundA, groundC, groundB, up, false));
            scene.Add(new ShadowTriangle(groundA, groundD, groundC, up, false));
            Point3D roofA = new Point3D(-1.0, 2.0, -1.0);
            Point3D roofB = new Point3D(1.0, 2.0, -1.0);
            Point3D roofC = new Point3D(1.0, 2.0, 1.0);
            Point3D roofD = new Point3D(-1.0, 2.0, 1.0);
            // The roof's up normal faces the light, so it passes the culling test and is drawn
            // into the light map.
            scene.Add(new ShadowTriangle(roofA, roofB, roofC, up, true));
            scene.Add(new ShadowTriangle(roofA, roofC, roofD, up, true));
            PerspectiveCamera camera = new PerspectiveCamera();
            camera.Position = new Point3D(0.0, 7.0, -10.0);
            camera.LookDirection = new Vector3D(0.0, -5.0, 10.0);
            camera.UpDirection = new Vector3D(0.0, 1.0, 0.0);
            camera.FieldOfView = 58.0;
            ShadowMapRenderer renderer = new ShadowMapRenderer();
            byte[] result = renderer.Render(scene, camera, new Vector3D(0.62, -0.78, -0.55), 200, 120);
            if (result.Length != 200 * 120 * 4) return false;
            // The frame has 24,000 pixels, so a count between 21 and 11,999 rules out both an
            // empty shadow and a frame shadowed everywhere.
            if (renderer.LastShadowedPixelCount <= 20 || renderer.LastShadowedPixelCount >= 12000) return false;

            // The shadow must have both a fully dark core (alpha 60) and a softened, filtered edge
            // (alpha between 1 and 59).
            int fullAlpha = 0;
            int partialAlpha = 0;
            for (int index = 3; index < result.Length; index += 4)
            {
                byte alpha = result[index];
                if (alpha == 0) continue;
                if (alpha >= MaximumAlpha) fullAlpha++;
                else partialAlpha++;
            }
            if (fullAlpha == 0 || partialAlpha == 0) return false;
            // No alpha may exceed MaximumAlpha, which the alphaScale product guarantees.
            for (int index = 3; index < result.Length; index += 4)
            {
                if (result[index] > MaximumAlpha) return false;
            }

            // Without a caster nothing is shadowed.
            List<ShadowTriangle> groundOnly = new List<ShadowTriangle>();
            // With no casters, FindLightBounds returns false and Render returns the cleared
            // buffer, so the count stays 0.
            groundOnly.Add(new ShadowTriangle(groundA, groundC, groundB, up, false));
            groundOnly.Add(new ShadowTriangle(groundA, groundD, groundC, up, false));
            ShadowMapRenderer groundRenderer = new ShadowMapRenderer();
            groundRenderer.Render(groundOnly, camera, new Vector3D(0.62, -0.78, -0.55), 200, 120);
            if (groundRenderer.LastShadowedPixelCount != 0) return false;

            // A ground facing away from the light receives no shadow: the ground is given a
            // downward normal, so its facing is negative and its shadowAmount is 0.
            List<ShadowTriangle> flipped = new List<ShadowTriangle>();
            // The count also includes the roof's own fragments, so this check also needs the depth
            // bias to keep the roof from shadowing itself.
            Vector3D down = new Vector3D(0.0, -1.0, 0.0);
            flipped.Add(new ShadowTriangle(groundA, groundC, groundB, down, false));
            flipped.Add(new ShadowTriangle(groundA, groundD, groundC, down, false));
            flipped.Add(new ShadowTriangle(roofA, roofB, roofC, up, true));
            flipped.Add(new ShadowTriangle(roofA, roofC, roofD, up, true));
            ShadowMapRenderer flippedRenderer = new ShadowMapRenderer();
            flippedRenderer.Render(flipped, camera, new Vector3D(0.62, -0.78, -0.55), 200, 120);
            return flippedRenderer.LastShadowedPixelCount == 0;
        }

        /// <summary>
        /// Light-map position in texels (X, Y) and depth along the light (Z) for one vertex.
        /// </summary>
        private struct LightVertex
        {
            public double X;
            public double Y;
            public double Z;
        }

        /// <summary>
        /// Screen position in pixels, view depth along the camera forward axis, and the original
        /// world point, which is kept for the light-space lookups.
        /// </summary>
        private struct ScreenVertex
        {
            public double X;
            public double Y;
            public double Z;
            public Point3D World;
        }
    }
}
