/*
 * Builds frozen WPF MeshGeometry3D objects for avatar parts, each centred on the origin and made
 * fresh on every call, so the class shares no state between calls. Every builder appends
 * positions, normals, optional texture coordinates and triangle indices to one mesh, then freezes
 * it so callers get a read-only mesh. Box and RoundedBox hand each side to a private helper that
 * appends a vertex grid after the vertices already present, which keeps each face's indices valid.
 * SquircleHead and SquircleFace solve the same superellipsoid and share SquircleNormal, which
 * relies on SignedPower. ClassicHeadMesh instead lofts a fixed outline through fixed rings.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;

namespace RublocksClient {
    public static class Geometry {
        /// <summary>
        /// Caps each box side at an 8 by 8 cell grid, which is 81 vertices and 128 triangles per
        /// side.
        /// </summary>
        const int MaxFaceDivisions = 8;

        //About one division per unit of span, clamped to 2..MaxFaceDivisions.
        static int DivisionsFor(double span) {
            // Examples: span 3.2 rounds up to 4; span 0.5 gives 1, raised to 2; span 20 gives 20,
            // lowered to 8. A negative span counts by its size through Math.Abs.
            int n = (int)Math.Ceiling(Math.Abs(span));
            if (n < 2) n = 2;
            if (n > MaxFaceDivisions) n = MaxFaceDivisions;
            return n;
        }

        /// <summary>
        /// Each of the six sides gets its own vertices, so corners are repeated and every side
        /// keeps one flat normal. The u divisions follow the edge running from a to b and the v
        /// divisions the edge from a to d. Example: sx=2, sy=4, sz=1 gives divisionsX=2,
        /// divisionsY=4 and divisionsZ=2 (1 raised to 2), so the front side has 3 by 5 = 15
        /// vertices.
        /// </summary>
        public static MeshGeometry3D Box(double sx, double sy, double sz) {
            double hx = sx / 2, hy = sy / 2, hz = sz / 2;
            int divisionsX = DivisionsFor(sx), divisionsY = DivisionsFor(sy), divisionsZ = DivisionsFor(sz);
            MeshGeometry3D mesh = new MeshGeometry3D();
            // For every side, the corners a, b, c, d run counterclockwise as seen from outside, so
            // the a, b, c winding in AddFace makes each triangle face outward.
            AddFace(mesh,
                new Point3D(-hx, -hy, hz), new Point3D(hx, -hy, hz),
                new Point3D(hx, hy, hz), new Point3D(-hx, hy, hz),
                new Vector3D(0, 0, 1), divisionsX, divisionsY);
            AddFace(mesh,
                new Point3D(hx, -hy, -hz), new Point3D(-hx, -hy, -hz),
                new Point3D(-hx, hy, -hz), new Point3D(hx, hy, -hz),
                new Vector3D(0, 0, -1), divisionsX, divisionsY);
            AddFace(mesh,
                new Point3D(-hx, -hy, -hz), new Point3D(-hx, -hy, hz),
                new Point3D(-hx, hy, hz), new Point3D(-hx, hy, -hz),
                new Vector3D(-1, 0, 0), divisionsZ, divisionsY);
            AddFace(mesh,
                new Point3D(hx, -hy, hz), new Point3D(hx, -hy, -hz),
                new Point3D(hx, hy, -hz), new Point3D(hx, hy, hz),
                new Vector3D(1, 0, 0), divisionsZ, divisionsY);
            AddFace(mesh,
                new Point3D(-hx, hy, hz), new Point3D(hx, hy, hz),
                new Point3D(hx, hy, -hz), new Point3D(-hx, hy, -hz),
                new Vector3D(0, 1, 0), divisionsX, divisionsZ);
            AddFace(mesh,
                new Point3D(-hx, -hy, -hz), new Point3D(hx, -hy, -hz),
                new Point3D(hx, -hy, hz), new Point3D(-hx, -hy, hz),
                new Vector3D(0, -1, 0), divisionsX, divisionsZ);
            mesh.Freeze();
            return mesh;
        }

        /// <summary>
        /// Lies in the XZ plane at y=0 and faces +Y; seen from above, its corners run
        /// counterclockwise. The texture's top row (v=0) lands on the -Z edge and its bottom row on
        /// the +Z edge.
        /// </summary>
        public static MeshGeometry3D HorizontalQuad(double sx, double sz) {
            double hx = sx / 2, hz = sz / 2;
            MeshGeometry3D mesh = new MeshGeometry3D();
            mesh.Positions.Add(new Point3D(-hx, 0, hz));
            mesh.Positions.Add(new Point3D(hx, 0, hz));
            mesh.Positions.Add(new Point3D(hx, 0, -hz));
            mesh.Positions.Add(new Point3D(-hx, 0, -hz));
            for (int i = 0; i < 4; i++) mesh.Normals.Add(new Vector3D(0, 1, 0));
            mesh.TextureCoordinates.Add(new Point(0, 1));
            mesh.TextureCoordinates.Add(new Point(1, 1));
            mesh.TextureCoordinates.Add(new Point(1, 0));
            mesh.TextureCoordinates.Add(new Point(0, 0));
            mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(1); mesh.TriangleIndices.Add(2);
            mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(2); mesh.TriangleIndices.Add(3);
            mesh.Freeze();
            return mesh;
        }

        /// <summary>
        /// Fills the quad a, b, c, d with a (uDivisions+1) by (vDivisions+1) grid by bilinear
        /// blending. Corner a sits at u=0, v=0, b at u=1, d at v=1 and c at both. Texture v is
        /// flipped so the d to c edge takes the image's top row. The divisions must be at least 1
        /// to avoid dividing by zero; DivisionsFor always supplies at least 2.
        /// </summary>
        static void AddFace(MeshGeometry3D mesh, Point3D a, Point3D b, Point3D c, Point3D d, Vector3D normal, int uDivisions, int vDivisions) {
            // The mesh may already hold earlier sides, so every index in this grid is offset by
            // the count taken before any vertex is added.
            int start = mesh.Positions.Count;
            for (int row = 0; row <= vDivisions; row++) {
                double v = (double)row / vDivisions;
                for (int col = 0; col <= uDivisions; col++) {
                    double u = (double)col / uDivisions;
                    double v0 = 1 - v;
                    // Blends along a to b and along d to c by u, then between those two results by
                    // v. Example: u=0.5, v=0 gives the midpoint of a and b.
                    mesh.Positions.Add(new Point3D(
                        v0 * ((1 - u) * a.X + u * b.X) + v * ((1 - u) * d.X + u * c.X),
                        v0 * ((1 - u) * a.Y + u * b.Y) + v * ((1 - u) * d.Y + u * c.Y),
                        v0 * ((1 - u) * a.Z + u * b.Z) + v * ((1 - u) * d.Z + u * c.Z)));
                    mesh.Normals.Add(normal);
                    mesh.TextureCoordinates.Add(new Point(u, 1 - v));
                }
            }
            // Vertices are stored row by row, so the next row's vertex lies one stride further on.
            // Example: uDivisions=2 gives stride 3, and cell (row 0, col 1) uses start+1, start+2,
            // start+4 and start+5.
            int stride = uDivisions + 1;
            for (int row = 0; row < vDivisions; row++) {
                for (int col = 0; col < uDivisions; col++) {
                    int i00 = start + row * stride + col;
                    int i10 = i00 + 1;
                    int i01 = i00 + stride;
                    int i11 = i01 + 1;
                    // Splits each cell along its i00 to i11 diagonal into two triangles that keep
                    // the a, b, c turning order.
                    mesh.TriangleIndices.Add(i00); mesh.TriangleIndices.Add(i10); mesh.TriangleIndices.Add(i11);
                    mesh.TriangleIndices.Add(i00); mesh.TriangleIndices.Add(i11); mesh.TriangleIndices.Add(i01);
                }
            }
        }

        /// <summary>
        /// The axis is Y, and angles run from +X toward +Z, which is clockwise as seen from above,
        /// so each triangle lists its corners against that turn to face outward. The side is built
        /// from `segments` quads with radial normals, followed by two flat caps, with no texture
        /// coordinates. The vertex count is 4*segments + 2 + 4*segments. With segments at 0, only
        /// the two cap centres are added and no triangles.
        /// </summary>
        public static MeshGeometry3D Cylinder(double radius, double height, int segments) {
            MeshGeometry3D mesh = new MeshGeometry3D();
            double half = height / 2;
            for (int i = 0; i < segments; i++) {
                double a0 = 2 * Math.PI * i / segments;
                double a1 = 2 * Math.PI * (i + 1) / segments;
                Point3D bottom0 = new Point3D(Math.Cos(a0) * radius, -half, Math.Sin(a0) * radius);
                Point3D bottom1 = new Point3D(Math.Cos(a1) * radius, -half, Math.Sin(a1) * radius);
                Point3D top1 = new Point3D(Math.Cos(a1) * radius, half, Math.Sin(a1) * radius);
                Point3D top0 = new Point3D(Math.Cos(a0) * radius, half, Math.Sin(a0) * radius);
                Vector3D n0 = new Vector3D(Math.Cos(a0), 0, Math.Sin(a0));
                Vector3D n1 = new Vector3D(Math.Cos(a1), 0, Math.Sin(a1));
                // Neighbouring side quads share no vertices, but they give matching normals along
                // each shared edge, so the side shades smoothly while each quad owns its four
                // vertices.
                int q = mesh.Positions.Count;
                mesh.Positions.Add(bottom0); mesh.Positions.Add(bottom1); mesh.Positions.Add(top1); mesh.Positions.Add(top0);
                mesh.Normals.Add(n0); mesh.Normals.Add(n1); mesh.Normals.Add(n1); mesh.Normals.Add(n0);
                mesh.TriangleIndices.Add(q); mesh.TriangleIndices.Add(q + 2); mesh.TriangleIndices.Add(q + 1);
                mesh.TriangleIndices.Add(q); mesh.TriangleIndices.Add(q + 3); mesh.TriangleIndices.Add(q + 2);
            }
            // Each cap centre is added once and shared by all of that cap's triangles. The rim
            // points are added again below because the caps need vertical normals where the side
            // uses radial ones.
            int topCenter = mesh.Positions.Count;
            mesh.Positions.Add(new Point3D(0, half, 0));
            mesh.Normals.Add(new Vector3D(0, 1, 0));
            int bottomCenter = mesh.Positions.Count;
            mesh.Positions.Add(new Point3D(0, -half, 0));
            mesh.Normals.Add(new Vector3D(0, -1, 0));
            for (int i = 0; i < segments; i++) {
                double a0 = 2 * Math.PI * i / segments;
                double a1 = 2 * Math.PI * (i + 1) / segments;
                int t0 = mesh.Positions.Count;
                mesh.Positions.Add(new Point3D(Math.Cos(a0) * radius, half, Math.Sin(a0) * radius));
                mesh.Normals.Add(new Vector3D(0, 1, 0));
                int t1 = mesh.Positions.Count;
                mesh.Positions.Add(new Point3D(Math.Cos(a1) * radius, half, Math.Sin(a1) * radius));
                mesh.Normals.Add(new Vector3D(0, 1, 0));
                mesh.TriangleIndices.Add(topCenter); mesh.TriangleIndices.Add(t1); mesh.TriangleIndices.Add(t0);
                int b0 = mesh.Positions.Count;
                mesh.Positions.Add(new Point3D(Math.Cos(a0) * radius, -half, Math.Sin(a0) * radius));
                mesh.Normals.Add(new Vector3D(0, -1, 0));
                int b1 = mesh.Positions.Count;
                mesh.Positions.Add(new Point3D(Math.Cos(a1) * radius, -half, Math.Sin(a1) * radius));
                mesh.Normals.Add(new Vector3D(0, -1, 0));
                mesh.TriangleIndices.Add(bottomCenter); mesh.TriangleIndices.Add(b0); mesh.TriangleIndices.Add(b1);
            }
            mesh.Freeze();
            return mesh;
        }

        //Side wall of a cylinder between two angles, with texture coordinates spanning it.
        public static MeshGeometry3D CylinderDecal(double radius, double height, double startDegrees, double endDegrees, int segments) {
            // Angles run linearly from endDegrees at u=0 back to startDegrees at u=1, so one
            // texture stretches across the arc. Angles turn from +X toward +Z, so running them
            // backward faces the strip outward and keeps the texture unmirrored from outside.
            // Example: -30 to 30 with 4 segments gives 30, 15, 0, -15 and -30 degrees at u = 0,
            // 0.25, 0.5, 0.75, 1. Texture v is 1 along the bottom edge and 0 along the top. If
            // endDegrees is less than startDegrees, the strip runs the other way round and faces
            // inward. Each segment has four vertices of its own.
            MeshGeometry3D mesh = new MeshGeometry3D();
            double half = height / 2;
            double a0 = startDegrees * Math.PI / 180, a1 = endDegrees * Math.PI / 180;
            for (int i = 0; i < segments; i++) {
                double u0 = (double)i / segments, u1 = (double)(i + 1) / segments;
                double ta0 = a1 + (a0 - a1) * u0;
                double ta1 = a1 + (a0 - a1) * u1;
                Point3D bottom0 = new Point3D(Math.Cos(ta0) * radius, -half, Math.Sin(ta0) * radius);
                Point3D bottom1 = new Point3D(Math.Cos(ta1) * radius, -half, Math.Sin(ta1) * radius);
                Point3D top1 = new Point3D(Math.Cos(ta1) * radius, half, Math.Sin(ta1) * radius);
                Point3D top0 = new Point3D(Math.Cos(ta0) * radius, half, Math.Sin(ta0) * radius);
                Vector3D n0 = new Vector3D(Math.Cos(ta0), 0, Math.Sin(ta0));
                Vector3D n1 = new Vector3D(Math.Cos(ta1), 0, Math.Sin(ta1));
                int q = mesh.Positions.Count;
                mesh.Positions.Add(bottom0); mesh.Positions.Add(bottom1); mesh.Positions.Add(top1); mesh.Positions.Add(top0);
                mesh.Normals.Add(n0); mesh.Normals.Add(n1); mesh.Normals.Add(n1); mesh.Normals.Add(n0);
                mesh.TextureCoordinates.Add(new Point(u0, 1));
                mesh.TextureCoordinates.Add(new Point(u1, 1));
                mesh.TextureCoordinates.Add(new Point(u1, 0));
                mesh.TextureCoordinates.Add(new Point(u0, 0));
                mesh.TriangleIndices.Add(q); mesh.TriangleIndices.Add(q + 1); mesh.TriangleIndices.Add(q + 2);
                mesh.TriangleIndices.Add(q); mesh.TriangleIndices.Add(q + 2); mesh.TriangleIndices.Add(q + 3);
            }
            mesh.Freeze();
            return mesh;
        }

        /// <summary>
        /// Each of the six sides is a (segments+1) squared grid of its own, so seams between sides
        /// repeat vertices. The radius is expected to be positive.
        /// </summary>
        public static MeshGeometry3D RoundedBox(double sx, double sy, double sz, double radius, int segments) {
            MeshGeometry3D mesh = new MeshGeometry3D();
            for (int face = 0; face < 6; face++) {
                AddRoundedBoxFace(mesh, sx, sy, sz, radius, segments, face);
            }
            mesh.Freeze();
            return mesh;
        }

        static void AddRoundedBoxFace(MeshGeometry3D mesh, double sx, double sy, double sz, double radius, int segments, int face) {
            double hx = sx / 2, hy = sy / 2, hz = sz / 2;
            // These half-sizes, shrunk by the radius and floored at 0, bound an inner box. Each
            // surface point becomes the nearest inner-box point pushed out by the radius.
            double cx = Math.Max(0, hx - radius), cy = Math.Max(0, hy - radius), cz = Math.Max(0, hz - radius);
            int start = mesh.Positions.Count;
            for (int j = 0; j <= segments; j++) {
                double v = -1 + 2 * (double)j / segments;
                for (int i = 0; i <= segments; i++) {
                    double u = -1 + 2 * (double)i / segments;
                    Point3D basePoint;
                    // Each side maps u to the right and v upward as seen from outside. This keeps
                    // the shared index pattern below wound outward on all six sides.
                    if (face == 0) basePoint = new Point3D(u * hx, v * hy, hz);
                    else if (face == 1) basePoint = new Point3D(-u * hx, v * hy, -hz);
                    else if (face == 2) basePoint = new Point3D(hx, v * hy, -u * hz);
                    else if (face == 3) basePoint = new Point3D(-hx, v * hy, u * hz);
                    else if (face == 4) basePoint = new Point3D(u * hx, hy, -v * hz);
                    else basePoint = new Point3D(u * hx, -hy, v * hz);
                    // Clamping to the inner box finds the nearest centre. Example: hx=1 and radius
                    // 0.2 give cx=0.8, so a point at x=0.9 gets a centre x of 0.8 and ends up on
                    // the rounded edge. On a side's flat middle, basePoint minus centre is exactly
                    // radius along the axis, so the point stays where it was. If the radius
                    // exceeds a half-size, that inner extent becomes 0 and the surface lies at the
                    // radius on that axis.
                    Point3D center = new Point3D(
                        Math.Max(-cx, Math.Min(cx, basePoint.X)),
                        Math.Max(-cy, Math.Min(cy, basePoint.Y)),
                        Math.Max(-cz, Math.Min(cz, basePoint.Z)));
                    // This difference is nonzero only when the radius is positive. At radius 0,
                    // every centre equals its basePoint.
                    Vector3D normal = basePoint - center;
                    normal.Normalize();
                    mesh.Positions.Add(center + normal * radius);
                    mesh.Normals.Add(normal);
                    // Stores texture u to the right and the image's top row along the side's top
                    // edge.
                    mesh.TextureCoordinates.Add(new Point((double)i / segments, 1 - (double)j / segments));
                }
            }
            int stride = segments + 1;
            for (int j = 0; j < segments; j++) {
                for (int i = 0; i < segments; i++) {
                    int i0 = start + j * stride + i;
                    int i1 = i0 + 1;
                    int i2 = i0 + stride;
                    int i3 = i2 + 1;
                    mesh.TriangleIndices.Add(i0); mesh.TriangleIndices.Add(i1); mesh.TriangleIndices.Add(i3);
                    mesh.TriangleIndices.Add(i0); mesh.TriangleIndices.Add(i3); mesh.TriangleIndices.Add(i2);
                }
            }
        }

        /// <summary>
        /// Lies in the XY plane at z=0 and faces +Z, with corners counterclockwise as seen from +Z.
        /// The texture is upright, with the image's top row along the +Y edge.
        /// </summary>
        public static MeshGeometry3D TexturedQuad(double width, double height) {
            MeshGeometry3D mesh = new MeshGeometry3D();
            double hw = width / 2, hh = height / 2;
            mesh.Positions.Add(new Point3D(-hw, -hh, 0));
            mesh.Positions.Add(new Point3D(hw, -hh, 0));
            mesh.Positions.Add(new Point3D(hw, hh, 0));
            mesh.Positions.Add(new Point3D(-hw, hh, 0));
            for (int i = 0; i < 4; i++) mesh.Normals.Add(new Vector3D(0, 0, 1));
            mesh.TextureCoordinates.Add(new Point(0, 1));
            mesh.TextureCoordinates.Add(new Point(1, 1));
            mesh.TextureCoordinates.Add(new Point(1, 0));
            mesh.TextureCoordinates.Add(new Point(0, 0));
            mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(1); mesh.TriangleIndices.Add(2);
            mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(2); mesh.TriangleIndices.Add(3);
            mesh.Freeze();
            return mesh;
        }

        //Full superellipsoid: ((x/hx)^p + (y/hy)^p + (z/hz)^p = 1), tessellated as a
        //latitude/longitude grid with texture coordinates spanning it.
        public static MeshGeometry3D SquircleHead(double sx, double sy, double sz, double power, int latitudeSegments, int longitudeSegments) {
            MeshGeometry3D mesh = new MeshGeometry3D();
            double hx = sx / 2, hy = sy / 2, hz = sz / 2;
            for (int lat = 0; lat <= latitudeSegments; lat++) {
                double latitudeAngle = -Math.PI / 2 + Math.PI * lat / latitudeSegments;
                double cosLat = Math.Cos(latitudeAngle), sinLat = Math.Sin(latitudeAngle);
                for (int lon = 0; lon <= longitudeSegments; lon++) {
                    double longitudeAngle = 2 * Math.PI * lon / longitudeSegments;
                    Vector3D direction = new Vector3D(cosLat * Math.Cos(longitudeAngle), sinLat, cosLat * Math.Sin(longitudeAngle));
                    // Pulls the unit-sphere direction in along its own ray until the sum of
                    // |coordinate|^power equals 1. Example: with power 2 the sum is already 1, the
                    // scale is 1, and the result is an ellipsoid; a larger power gives a flatter,
                    // boxier shape.
                    double scale = Math.Pow(
                        Math.Pow(Math.Abs(direction.X), power) + Math.Pow(Math.Abs(direction.Y), power) + Math.Pow(Math.Abs(direction.Z), power),
                        -1.0 / power);
                    Point3D position = new Point3D(hx * direction.X * scale, hy * direction.Y * scale, hz * direction.Z * scale);
                    mesh.Positions.Add(position);
                    mesh.Normals.Add(SquircleNormal(position, hx, hy, hz, power));
                    // The first and last columns share an angle but get u=0 and u=1, so the
                    // texture wraps without jumping back. The whole bottom row gathers at the
                    // lower pole and the whole top row at the upper pole.
                    mesh.TextureCoordinates.Add(new Point((double)lon / longitudeSegments, 1 - (double)lat / latitudeSegments));
                }
            }
            // Each ring of latitude holds longitudeSegments+1 vertices, because its seam vertex is
            // repeated.
            int stride = longitudeSegments + 1;
            for (int lat = 0; lat < latitudeSegments; lat++) {
                for (int lon = 0; lon < longitudeSegments; lon++) {
                    int i0 = lat * stride + lon;
                    int i1 = i0 + 1;
                    int i2 = i0 + stride;
                    int i3 = i2 + 1;
                    // The order i0, i3, i1 is used because longitude turns from +X toward +Z.
                    // Swapping it would face the triangles inward. Triangles beside the poles
                    // collapse because their pole vertices coincide.
                    mesh.TriangleIndices.Add(i0); mesh.TriangleIndices.Add(i3); mesh.TriangleIndices.Add(i1);
                    mesh.TriangleIndices.Add(i0); mesh.TriangleIndices.Add(i2); mesh.TriangleIndices.Add(i3);
                }
            }
            mesh.Freeze();
            return mesh;
        }

        //Patch of the SquircleHead front surface, width by height, lifted slightly
        //along its normal so a face texture sits just above the head.
        public static MeshGeometry3D SquircleFace(double sx, double sy, double sz, double power, double width, double height, int segments) {
            MeshGeometry3D mesh = new MeshGeometry3D();
            double hx = sx / 2, hy = sy / 2, hz = sz / 2;
            // Spans width by height centred on the origin in XY, and covers only the front (+Z)
            // half of the head.
            for (int row = 0; row <= segments; row++) {
                double v = (double)row / segments;
                double py = (v - 0.5) * height;
                for (int col = 0; col <= segments; col++) {
                    double u = (double)col / segments;
                    double px = (u - 0.5) * width;
                    // Takes the X and Y part of the surface equation, so that z alone has to bring
                    // the sum to 1. Example: all half-sizes 1, power 2, px 0.6 and py 0 give
                    // s=0.36 and pz=0.8.
                    double s = Math.Pow(Math.Abs(px / hx), power) + Math.Pow(Math.Abs(py / hy), power);
                    // Flooring at 1e-6 keeps the base of the fractional power positive. Grid
                    // points beyond the head's outline (s of 1 or more) therefore get a small z
                    // instead of NaN.
                    double pz = hz * Math.Pow(Math.Max(1e-6, 1 - s), 1.0 / power);
                    Point3D position = new Point3D(px, py, pz);
                    Vector3D normal = SquircleNormal(position, hx, hy, hz, power);
                    // Offsets each vertex by 0.006 along its normal so the patch lies just outside
                    // the SquircleHead surface of the same size and power.
                    mesh.Positions.Add(position + normal * 0.006);
                    mesh.Normals.Add(normal);
                    mesh.TextureCoordinates.Add(new Point(u, 1 - v));
                }
            }
            int stride = segments + 1;
            for (int row = 0; row < segments; row++) {
                for (int col = 0; col < segments; col++) {
                    int i0 = row * stride + col;
                    int i1 = i0 + 1;
                    int i2 = i0 + stride;
                    int i3 = i2 + 1;
                    mesh.TriangleIndices.Add(i0); mesh.TriangleIndices.Add(i1); mesh.TriangleIndices.Add(i3);
                    mesh.TriangleIndices.Add(i0); mesh.TriangleIndices.Add(i3); mesh.TriangleIndices.Add(i2);
                }
            }
            mesh.Freeze();
            return mesh;
        }

        /// <summary>
        /// Takes the gradient of the sum of |coordinate / half-size|^power. The shared factor
        /// `power` is left out because normalizing removes it.
        /// </summary>
        static Vector3D SquircleNormal(Point3D position, double hx, double hy, double hz, double power) {
            Vector3D normal = new Vector3D(
                SignedPower(position.X / hx, power - 1) / hx,
                SignedPower(position.Y / hy, power - 1) / hy,
                SignedPower(position.Z / hz, power - 1) / hz);
            normal.Normalize();
            return normal;
        }

        static double SignedPower(double value, double power) {
            // Returning 0 for zero avoids Math.Pow(0, negative) being infinite when the exponent
            // is below zero; multiplying that by Math.Sign(0) would give NaN.
            if (value == 0) return 0;
            return Math.Sign(value) * Math.Pow(Math.Abs(value), power);
        }

        //Head built from stacked rings of a rounded-square outline, closed by a
        //center vertex at the bottom and at the top.
        public static MeshGeometry3D ClassicHeadMesh() {
            // Has 7 rings of 17 vertices each, with the last outline point repeated, plus two
            // centre vertices, for 121 vertices in all. The surface is wound outward throughout:
            // the sides, the bottom fan and the top fan.
            MeshGeometry3D mesh = new MeshGeometry3D();
            //Each ring, bottom to top: height, half-width along X, half-depth along Z.
            double[,] rings = new double[,] {
                { -0.65, 0.43, 0.36 },
                { -0.59, 0.53, 0.44 },
                { -0.44, 0.575, 0.48 },
                { 0.18, 0.595, 0.5 },
                { 0.43, 0.58, 0.485 },
                { 0.59, 0.52, 0.43 },
                { 0.65, 0.42, 0.34 }
            };
            //Rounded-square outline in unit coordinates (x, z).
            double[,] outline = new double[,] {
                { 0, -1 }, { -0.55, -1 }, { -0.86, -0.86 }, { -1, -0.45 },
                { -1, 0 }, { -1, 0.45 }, { -0.86, 0.86 }, { -0.55, 1 },
                { 0, 1 }, { 0.55, 1 }, { 0.86, 0.86 }, { 1, 0.45 },
                { 1, 0 }, { 1, -0.45 }, { 0.86, -0.86 }, { 0.55, -1 }
            };
            // The extra vertex per ring, k equal to outlineCount, wraps back to outline point 0
            // with texture u=1. This lets the texture close the loop without folding back.
            int ringCount = rings.GetLength(0);
            int outlineCount = outline.GetLength(0);
            int stride = outlineCount + 1;
            for (int ring = 0; ring < ringCount; ring++) {
                double y = rings[ring, 0], rx = rings[ring, 1], rz = rings[ring, 2];
                for (int k = 0; k <= outlineCount; k++) {
                    int o = k % outlineCount;
                    double ox = outline[o, 0], oz = outline[o, 1];
                    Point3D position = new Point3D(ox * rx, y, oz * rz);
                    // Takes the outline direction and tilts it by a vertical part that grows with
                    // height, reaching ±0.55 at the end rings. Example: top ring, outline point
                    // (1, 0) gives (1, 0.55, 0), about (0.876, 0.482, 0) once normalized.
                    Vector3D normal = new Vector3D(ox, y / 0.65 * 0.55, oz);
                    normal.Normalize();
                    mesh.Positions.Add(position);
                    mesh.Normals.Add(normal);
                    // Maps height -0.65..0.65 onto texture v 1..0, so the image's top row falls on
                    // the top ring.
                    mesh.TextureCoordinates.Add(new Point((double)k / outlineCount, 1 - (y + 0.65) / 1.3));
                }
            }
            for (int ring = 0; ring < ringCount - 1; ring++) {
                for (int k = 0; k < outlineCount; k++) {
                    int i0 = ring * stride + k;
                    int i1 = i0 + 1;
                    int i2 = i0 + stride;
                    int i3 = i2 + 1;
                    mesh.TriangleIndices.Add(i0); mesh.TriangleIndices.Add(i1); mesh.TriangleIndices.Add(i3);
                    mesh.TriangleIndices.Add(i0); mesh.TriangleIndices.Add(i3); mesh.TriangleIndices.Add(i2);
                }
            }
            int bottomCenter = mesh.Positions.Count;
            mesh.Positions.Add(new Point3D(0, rings[0, 0], 0));
            mesh.Normals.Add(new Vector3D(0, -1, 0));
            mesh.TextureCoordinates.Add(new Point(0, 1));
            int topCenter = mesh.Positions.Count;
            mesh.Positions.Add(new Point3D(0, rings[ringCount - 1, 0], 0));
            mesh.Normals.Add(new Vector3D(0, 1, 0));
            mesh.TextureCoordinates.Add(new Point(0, 0));
            // Ring 0 starts at index 0, so the bottom fan uses k and k+1 directly. The top fan
            // needs the offset of the last ring. The two fans list their rim vertices in opposite
            // orders so both face outward.
            int topStart = (ringCount - 1) * stride;
            for (int k = 0; k < outlineCount; k++) {
                mesh.TriangleIndices.Add(bottomCenter); mesh.TriangleIndices.Add(k + 1); mesh.TriangleIndices.Add(k);
                mesh.TriangleIndices.Add(topCenter); mesh.TriangleIndices.Add(topStart + k); mesh.TriangleIndices.Add(topStart + k + 1);
            }
            mesh.Freeze();
            return mesh;
        }
    }
}
