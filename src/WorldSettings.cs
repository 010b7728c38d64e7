/*
 * Holds one world's size, slope option and five amount percentages, with size snapping, derived
 * factors and a comma-separated integer form; FromInts validates, so decoding bad text gives null
 * rather than a world with invalid values.
 */
using System;
using System.Globalization;

namespace BigIslands
{
    /// <summary>
    /// What makes one world different from another, and how much of each thing a world holds.
    /// Plain data: nothing in here refers to the game.
    /// </summary>
    internal sealed class WorldSettings
    {
        public const int VanillaSize = 241;
        public const int MinSize = 181;
        public const int MaxSize = 601;
        public const int SizeStep = 30;
        /// <summary>
        /// Length of ToInts and the exact count FromInts demands.
        /// </summary>
        public const int IntCount = 7;

        /// <summary>
        /// A new object each time, so a caller can change it without affecting others.
        /// </summary>
        public static WorldSettings Vanilla { get { return new WorldSettings(); } }

        /// <summary>Width in cells, 12 metres apart: the game's own scale.</summary>
        public int Size = VanillaSize;
        /// <summary>Limit the steepness of slopes.</summary>
        public bool GentleSlopes = true;

        // Percent of the game's own amounts, which already grow with the island area.
        public int Shrines = 100;
        public int Buildings = 100;
        public int Caves = 100;
        public int Camps = 100;
        public int Wildlife = 100;

        /// <summary>
        /// GentleSlopes is ignored here; at vanilla size ShapesTerrain is false anyway, so slopes
        /// would change nothing.
        /// </summary>
        public bool IsVanilla { get { return Size == VanillaSize && IsBalanced; } }
        public bool IsBalanced { get { return Shrines == 100 && Buildings == 100 && Caves == 100 && Camps == 100 && Wildlife == 100; } }

        /// <summary>
        /// Slopes are only reshaped on islands that are not of the vanilla size.
        /// </summary>
        public bool ShapesTerrain { get { return GentleSlopes && Size != VanillaSize; } }

        /// <summary>How many times the vanilla amount of land there is.</summary>
        public float AreaFactor { get { float f = Size / (float)VanillaSize; return f * f; } }

        /// <summary>
        /// <paramref name="size"/> rounded to the nearest step of 30 (plus one) and clamped to the
        /// allowed range. 241 stays vanilla.
        /// </summary>
        public static int SnapSize(float size)
        {
            // Rounds on the grid of 30 cells plus one: 300 gives 299/30 ≈ 9.97, then 10 and 301,
            // and 1000 gives 991, clamped to 601. Math.Round takes halves to even, so 196 (6.5)
            // becomes 181.
            int snapped = (int)Math.Round((size - 1) / SizeStep);
            return Math.Max(MinSize, Math.Min(MaxSize, snapped * SizeStep + 1));
        }

        /// <summary>
        /// Always exactly <see cref="IntCount"/> numbers, in this order: size, gentle slopes,
        /// then the five percentages.
        /// </summary>
        public int[] ToInts()
        {
            return new[] { Size, GentleSlopes ? 1 : 0, Shrines, Buildings, Caves, Camps, Wildlife };
        }

        /// <summary>
        /// A size of 250 is rejected because SnapSize makes it 241. Any slope value other than 1
        /// reads as false.
        /// </summary>
        public static WorldSettings FromInts(int[] v)
        {
            if (v == null || v.Length != IntCount || v[0] != SnapSize(v[0])) return null;  // wrong count or a size that isn't allowed
            for (int i = 2; i < IntCount; i++) if (v[i] < 0 || v[i] > 300) return null; // percentages out of range
            return new WorldSettings
            {
                Size = v[0],
                GentleSlopes = v[1] == 1,
                Shrines = v[2],
                Buildings = v[3],
                Caves = v[4],
                Camps = v[5],
                Wildlife = v[6],
            };
        }

        /// <summary>
        /// A plain text form: the numbers of <see cref="ToInts"/>, comma separated.
        /// </summary>
        public string Encode()
        {
            // Invariant culture keeps the text the same under every system locale, so the seed
            // file and Decode agree.
            return string.Join(",", Array.ConvertAll(ToInts(), i => i.ToString(CultureInfo.InvariantCulture)));
        }

        public static WorldSettings Decode(string text)
        {
            // Any part that isn't an integer returns null; a wrong count is rejected by FromInts.
            var parts = (text ?? string.Empty).Split(',');
            var values = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out values[i])) return null;
            return FromInts(values);
        }

        public string SizeName
        {
            get
            {
                switch (Size)
                {
                    case 181: return "Small";
                    case 241: return "Normal";
                    case 361: return "Large";
                    case 481: return "Huge";
                    default: return "Custom";
                }
            }
        }

        public string Describe()
        {
            // At 481 cells this is 5.772 km, shown as 5.8, with an area factor of about 3.98.
            float kilometres = Size * TerrainMath.CellWidth / 1000f;
            return string.Format(CultureInfo.InvariantCulture, "{0}, {1:0.0} km wide, {2:0.0}x the area",
                SizeName, kilometres, AreaFactor);
        }
    }
}
