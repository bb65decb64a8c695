/*
 * Reads and writes the place text format. Version 1 is the line RUBLOCKS_PLACE_1 followed by one
 * brick a line. Version 2 is RUBLOCKS_PLACE_2, key=value lines (id, title, author, spawn) up to the
 * first blank line, then the bricks. A brick line is name|px|py|pz|sx|sy|sz|RRGGBB with numbers in
 * invariant culture. In names and metadata values the characters %, |, =, CR and LF are written as
 * %25, %7C, %3D, %0D and %0A, so they never clash with the delimiters.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace RublocksClient
{
    /// <summary>
    /// A whole place as read from or written to text.
    /// </summary>
    public sealed class PlaceData
    {
        public string Id;
        public string Title;
        public string Author;
        /// <summary>
        /// Where the character's feet are put on load and respawn.
        /// </summary>
        public Point3D Spawn;
        /// <summary>
        /// Every brick of the place, in file order; never null.
        /// </summary>
        public List<PlaceBrick> Bricks = new List<PlaceBrick>();
    }

    public static class PlaceFormat
    {
        private const string Version1Header = "RUBLOCKS_PLACE_1";
        private const string Version2Header = "RUBLOCKS_PLACE_2";
        /// <summary>
        /// Largest size a brick may have along any axis; a 96-wide baseplate fits.
        /// </summary>
        private const double MaximumBrickSize = 512;

        /// <summary>
        /// Writes version 2 text: the header, the four metadata lines, a blank line and one line
        /// per brick, every line ending in "\n". A null string is written empty.
        /// </summary>
        public static string Write(PlaceData data)
        {
            StringBuilder text = new StringBuilder();
            text.Append(Version2Header).Append('\n');
            text.Append("id=").Append(Escape(data.Id)).Append('\n');
            text.Append("title=").Append(Escape(data.Title)).Append('\n');
            text.Append("author=").Append(Escape(data.Author)).Append('\n');
            text.Append("spawn=").Append(Number(data.Spawn.X)).Append('|').Append(Number(data.Spawn.Y)).Append('|').Append(Number(data.Spawn.Z)).Append('\n');
            text.Append('\n');
            foreach (PlaceBrick brick in data.Bricks)
            {
                text.Append(WriteBrick(brick)).Append('\n');
            }
            return text.ToString();
        }

        /// <summary>
        /// One brick as name|px|py|pz|sx|sy|sz|RRGGBB, numbers in round-trip form and the colour as
        /// six upper-case hex digits.
        /// </summary>
        public static string WriteBrick(PlaceBrick brick)
        {
            return Escape(brick.Name) + "|" + Number(brick.Position.X) + "|" + Number(brick.Position.Y) + "|" + Number(brick.Position.Z)
                + "|" + Number(brick.Size.X) + "|" + Number(brick.Size.Y) + "|" + Number(brick.Size.Z)
                + "|" + brick.Color.R.ToString("X2", CultureInfo.InvariantCulture) + brick.Color.G.ToString("X2", CultureInfo.InvariantCulture)
                + brick.Color.B.ToString("X2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts exactly eight fields: a name, six finite numbers whose sizes lie above 0 and at
        /// most 512, and a colour of exactly six hex digits. On false the brick is left empty.
        /// </summary>
        public static bool TryParseBrick(string line, out PlaceBrick brick)
        {
            brick = new PlaceBrick();
            string[] fields = line.Split('|');
            if (fields.Length != 8) return false;
            double[] numbers = new double[6];
            for (int index = 0; index < numbers.Length; index++)
            {
                if (!TryParseNumber(fields[index + 1], out numbers[index])) return false;
            }
            for (int index = 3; index < numbers.Length; index++)
            {
                if (numbers[index] <= 0 || numbers[index] > MaximumBrickSize) return false;
            }
            // AllowHexSpecifier alone takes hex digits only, with no sign or white space.
            int rgb;
            if (fields[7].Length != 6 || !int.TryParse(fields[7], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb)) return false;
            brick.Name = Unescape(fields[0]);
            brick.Position = new Point3D(numbers[0], numbers[1], numbers[2]);
            brick.Size = new Vector3D(numbers[3], numbers[4], numbers[5]);
            brick.Color = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
            return true;
        }

        /// <summary>
        /// Reads version 1 or 2 text with LF or CR LF line ends. Blank brick lines are skipped and
        /// unknown metadata keys ignored. On failure data is null and error says what is wrong,
        /// with the line number for a bad line; on success error is null.
        /// </summary>
        public static bool TryParse(string text, out PlaceData data, out string error)
        {
            data = null;
            error = null;
            if (string.IsNullOrEmpty(text))
            {
                error = "The place file is empty.";
                return false;
            }
            string[] lines = text.Split('\n');
            for (int index = 0; index < lines.Length; index++)
            {
                lines[index] = lines[index].TrimEnd('\r');
            }
            PlaceData place = new PlaceData();
            int line = 1;
            if (lines[0] == Version2Header)
            {
                // Metadata runs from the second line up to the first blank line.
                for (; line < lines.Length && lines[line].Length > 0; line++)
                {
                    int equals = lines[line].IndexOf('=');
                    if (equals < 0)
                    {
                        error = "Line " + (line + 1).ToString(CultureInfo.InvariantCulture) + " is not a key=value line.";
                        return false;
                    }
                    string key = lines[line].Substring(0, equals);
                    string value = lines[line].Substring(equals + 1);
                    if (key == "id") place.Id = Unescape(value);
                    else if (key == "title") place.Title = Unescape(value);
                    else if (key == "author") place.Author = Unescape(value);
                    else if (key == "spawn")
                    {
                        string[] parts = value.Split('|');
                        double x, y, z;
                        if (parts.Length != 3 || !TryParseNumber(parts[0], out x) || !TryParseNumber(parts[1], out y) || !TryParseNumber(parts[2], out z))
                        {
                            error = "Line " + (line + 1).ToString(CultureInfo.InvariantCulture) + " has a bad spawn point.";
                            return false;
                        }
                        place.Spawn = new Point3D(x, y, z);
                    }
                }
            }
            else if (lines[0] != Version1Header)
            {
                error = "This is not a Rublocks place file.";
                return false;
            }
            for (; line < lines.Length; line++)
            {
                if (lines[line].Trim().Length == 0) continue;
                PlaceBrick brick;
                if (!TryParseBrick(lines[line], out brick))
                {
                    error = "Line " + (line + 1).ToString(CultureInfo.InvariantCulture) + " is not a valid brick.";
                    return false;
                }
                place.Bricks.Add(brick);
            }
            data = place;
            return true;
        }

        /// <summary>
        /// True for the ground entry, which BuildDefaultPlace names "Baseplate", so loading resizes
        /// the existing plate instead of adding a second one.
        /// </summary>
        public static bool IsGround(PlaceBrick brick)
        {
            return brick.Name == "Baseplate";
        }

        private static string Number(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses an invariant-culture number and refuses NaN and the infinities.
        /// </summary>
        private static bool TryParseNumber(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Escapes % first, so the escapes written after it are not escaped again.
        /// </summary>
        private static string Escape(string value)
        {
            if (value == null) return "";
            return value.Replace("%", "%25").Replace("|", "%7C").Replace("=", "%3D").Replace("\r", "%0D").Replace("\n", "%0A");
        }

        /// <summary>
        /// Undoes Escape. %25 is decoded last: every % that Escape wrote starts one of the five
        /// escapes, so no decoded character can join with the text after it into a new escape.
        /// </summary>
        private static string Unescape(string value)
        {
            return value.Replace("%7C", "|").Replace("%3D", "=").Replace("%0D", "\r").Replace("%0A", "\n").Replace("%25", "%");
        }
    }
}
