/*
 * Reads only the first command-line argument and picks one of three paths. "--probe" runs the
 * shadow renderer probe and exits. "--self-test" checks box and cylinder meshes, the shadow
 * renderer and place-file handling, with a different exit code for each failing stage. Otherwise a
 * place link becomes a positive id, that place's text is downloaded and passed with a label to the
 * main window. A bad link or failed download only shows a message box, and the window still opens
 * with null place text. PlaceBrick is the record the place format reads and writes.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace RublocksClient
{
    public static class Program
    {
        /// <summary>
        /// The place site; the appSettings key SiteBaseUrl in RublocksClient.exe.config points the
        /// client at another address, such as the stand-in in stubs/site.
        /// </summary>
        private static readonly string SiteBaseUrl = ConfigurationManager.AppSettings["SiteBaseUrl"] ?? "https://rublocks-2009-reconstruction.example";

        private static bool TryGetPlaceId(string argument, out int placeId)
        {
            // Assigned before any early return; every false result leaves placeId at 0, since zero
            // is the only parsed value the > 0 check can reject.
            placeId = 0;
            Uri uri;
            if (string.IsNullOrEmpty(argument) || !Uri.TryCreate(argument, UriKind.Absolute, out uri) || !string.Equals(uri.Scheme, "rublocks", StringComparison.OrdinalIgnoreCase) || !string.Equals(uri.Host, "place", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string segment = uri.AbsolutePath.Trim('/');
            return int.TryParse(segment, NumberStyles.None, CultureInfo.InvariantCulture, out placeId) && placeId > 0;
        }

        /// <summary>
        /// Returns the whole response body; network and HTTP failures surface as exceptions, which
        /// Main catches and reports.
        /// </summary>
        private static string DownloadPlace(int placeId)
        {
            // This setting is process-wide, so every later request in the process also uses TLS
            // 1.2 only.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (WebClient client = new WebClient())
            {
                // DownloadString decodes the response bytes with this encoding.
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.UserAgent] = "RUBLOCKS/0.3.319.0";
                return client.DownloadString(SiteBaseUrl + "/api/places/" + placeId.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Uses values containing '|', '=' and '%', which also appear as delimiters in the place
        /// and brick text, and checks they survive Write and TryParse. Bricks are compared by name
        /// only, not by position, size or colour.
        /// </summary>
        private static bool PlaceSelfTest()
        {
            PlaceData data = new PlaceData();
            data.Title = "Test|Place=Two";
            data.Author = "User%123";
            data.Spawn = new Point3D(5, 10, -3);
            data.Bricks.Add(new PlaceBrick { Name = "A|B", Position = new Point3D(1, 2, 3), Size = new Vector3D(4, 2, 2), Color = Color.FromRgb(255, 128, 64) });
            data.Bricks.Add(new PlaceBrick { Name = "100%", Position = new Point3D(-5, 0, 8), Size = new Vector3D(2, 1, 3), Color = Color.FromRgb(32, 64, 128) });
            string text = PlaceFormat.Write(data);
            PlaceData parsed;
            string error;
            if (!PlaceFormat.TryParse(text, out parsed, out error)) { Console.WriteLine("Version 2 round trip failed: " + error); return false; }
            if (parsed.Title != data.Title || parsed.Author != data.Author) { Console.WriteLine("Version 2 metadata did not survive the round trip"); return false; }
            if (parsed.Spawn.X != data.Spawn.X || parsed.Spawn.Y != data.Spawn.Y || parsed.Spawn.Z != data.Spawn.Z) { Console.WriteLine("Version 2 spawn point did not survive the round trip"); return false; }
            if (parsed.Bricks.Count != data.Bricks.Count) { Console.WriteLine("Version 2 brick count changed"); return false; }
            for (int i = 0; i < parsed.Bricks.Count; i++)
            {
                if (parsed.Bricks[i].Name != data.Bricks[i].Name) { Console.WriteLine("Brick name did not survive the round trip: " + data.Bricks[i].Name); return false; }
            }
            // Version 1 text is just a header line followed by brick lines, and must yield exactly
            // one brick.
            string legacy = "RUBLOCKS_PLACE_1\n" + PlaceFormat.WriteBrick(data.Bricks[0]) + "\n";
            PlaceData legacyData;
            string legacyError;
            if (!PlaceFormat.TryParse(legacy, out legacyData, out legacyError)) { Console.WriteLine("Version 1 parse failed: " + legacyError); return false; }
            if (legacyData.Bricks.Count != 1) { Console.WriteLine("Version 1 brick count wrong"); return false; }
            // Version 2 has key=value lines, a blank line, then bricks; an unrecognised key must
            // not cause the whole place to be rejected.
            string unknown = "RUBLOCKS_PLACE_2\nid=test\ntitle=Place\nfuture_key=some_value\n\n" + PlaceFormat.WriteBrick(data.Bricks[0]) + "\n";
            PlaceData futureData;
            string futureError;
            if (!PlaceFormat.TryParse(unknown, out futureData, out futureError)) { Console.WriteLine("Unknown key rejected the place"); return false; }
            PlaceBrick bad;
            // Brick fields run name, three position values, three size values, then hex colour.
            // Each line here must be refused: zero width, width 600, NaN position, four-digit
            // colour.
            if (PlaceFormat.TryParseBrick("Bad|0|0|0|0|2|2|FF0000", out bad)) { Console.WriteLine("Zero size was accepted"); return false; }
            if (PlaceFormat.TryParseBrick("Bad|0|0|0|600|2|2|FF0000", out bad)) { Console.WriteLine("Oversized brick was accepted"); return false; }
            if (PlaceFormat.TryParseBrick("Bad|NaN|0|0|2|2|2|FF0000", out bad)) { Console.WriteLine("Non-finite position was accepted"); return false; }
            if (PlaceFormat.TryParseBrick("Bad|0|0|0|2|2|2|FF00", out bad)) { Console.WriteLine("Short colour was accepted"); return false; }
            int launchedPlaceId;
            if (!TryGetPlaceId("rublocks://place/42", out launchedPlaceId) || launchedPlaceId != 42) { Console.WriteLine("Place launch URL was not parsed"); return false; }
            if (TryGetPlaceId("https://example.com/place/42", out launchedPlaceId) || TryGetPlaceId("rublocks://place/nope", out launchedPlaceId)) { Console.WriteLine("Invalid place launch URL was accepted"); return false; }
            return true;
        }

        /// <summary>
        /// True when every triangle's corners turn counterclockwise about the normal of its first
        /// corner, so WPF shows the side that the normals point to as the front. Example: corners
        /// (0,0,0), (1,0,0), (0,1,0) pass with normal +Z and fail with normal -Z.
        /// </summary>
        private static bool FacesOutward(MeshGeometry3D mesh)
        {
            for (int i = 0; i + 2 < mesh.TriangleIndices.Count; i += 3)
            {
                Point3D first = mesh.Positions[mesh.TriangleIndices[i]];
                Vector3D turn = Vector3D.CrossProduct(mesh.Positions[mesh.TriangleIndices[i + 1]] - first, mesh.Positions[mesh.TriangleIndices[i + 2]] - first);
                if (Vector3D.DotProduct(turn, mesh.Normals[mesh.TriangleIndices[i]]) <= 0) return false;
            }
            return true;
        }

        /// <summary>
        /// WPF needs the thread that runs the Application to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Matches exactly and case-sensitively; Environment.Exit ends the process, so nothing
            // below runs.
            if (args != null && args.Length > 0 && args[0] == "--probe")
            {
                ShadowMapRenderer.Probe();
                Environment.Exit(0);
            }

            if (args != null && args.Length > 0 && args[0] == "--self-test")
            {
                MeshGeometry3D box = Geometry.Box(4, 1, 2);
                MeshGeometry3D cylinder = Geometry.Cylinder(0.5, 0.2, 10);
                // Exit codes: 2 box, 3 cylinder, 6 shadow, 4 place. A box needs at least 6 faces ×
                // 4 vertices = 24 positions and 12 triangles × 3 = 36 indices.
                if (box.Positions.Count < 24 || box.TriangleIndices.Count < 36) Environment.Exit(2);
                if (cylinder.Positions.Count == 0 || cylinder.TriangleIndices.Count == 0 || !FacesOutward(cylinder)) Environment.Exit(3);
                if (!FacesOutward(Geometry.CylinderDecal(0.5, 0.2, -30, 30, 4))) Environment.Exit(3);
                if (!ShadowMapRenderer.SelfTest()) Environment.Exit(6);
                if (!PlaceSelfTest()) Environment.Exit(4);
                Console.WriteLine("Rublocks self-test passed.");
                Environment.Exit(0);
            }

            string placeText = null;
            string placeLabel = null;
            int remotePlaceId;
            if (args != null && args.Length > 0)
            {
                // Links starting with "rublocks:" that fail parsing get an error box; any other
                // argument is ignored and the window opens empty.
                if (TryGetPlaceId(args[0], out remotePlaceId))
                {
                    try
                    {
                        placeText = DownloadPlace(remotePlaceId);
                        placeLabel = "Place " + remotePlaceId.ToString(CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex)
                    {
                        // Only reports the failure; placeText stays null and the window still
                        // opens.
                        MessageBox.Show("RUBLOCKS could not download this Place.\n\n" + ex.Message, "Place failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else if (args[0].StartsWith("rublocks:", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("This RUBLOCKS Place link is invalid.", "Place failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            Application application = new Application();
            // The process ends once the main window closes; Run blocks until then.
            application.ShutdownMode = ShutdownMode.OnMainWindowClose;
            var window = new MainWindow(placeText, placeLabel);
            application.Run(window);
        }
    }

    public struct PlaceBrick
    {
        public string Name;
        public Point3D Position;
        public Vector3D Size;
        public Color Color;
    }
}
