/*
 * Rule tests of the plugin's plain logic: WorldSettings' snapping and validation, and TerrainMath's
 * slope limit and height mapping.
 */
using System;
using BigIslands;
using Xunit;

namespace BigIslands.Tests
{
    public class WorldSettingsTests
    {
        [Theory]
        [InlineData(300f, 301)]
        [InlineData(1000f, 601)]
        [InlineData(196f, 181)]
        [InlineData(10f, 181)]
        [InlineData(241f, 241)]
        public void SnapSizeRoundsToTheGridAndClamps(float size, int snapped)
        {
            // 300 goes to 301 and 196 to 181, the nearer values in these cases. 1000 clamps down
            // to 601 and 10 clamps up to 181.
            Assert.Equal(snapped, WorldSettings.SnapSize(size));
        }

        [Theory]
        [InlineData("361,1,100,100,100")]
        [InlineData("250,1,100,100,100,100,100")]
        [InlineData("361,1,100,301,100,100,100")]
        [InlineData("361,1,100,-1,100,100,100")]
        [InlineData("361,1,100,x,100,100,100")]
        [InlineData(null)]
        public void DecodeRejectsBadText(string text)
        {
            // The cases are: only five fields, a size of 250, a percentage of 301, a negative
            // percentage, a field that is not a number, and null.
            Assert.Null(WorldSettings.Decode(text));
        }

        [Fact]
        public void EncodeAndDecodeRoundTrip()
        {
            var s = new WorldSettings { Size = 481, GentleSlopes = false, Shrines = 0, Buildings = 300, Caves = 25, Camps = 50, Wildlife = 175 };
            // Encode writes Size, then GentleSlopes as 0 or 1, then Shrines, Buildings, Caves,
            // Camps and Wildlife.
            Assert.Equal("481,0,0,300,25,50,175", s.Encode());
            Assert.Equal(s.ToInts(), WorldSettings.Decode(s.Encode()).ToInts());
            // Eight integers are refused, so FromInts needs exactly seven here.
            Assert.Null(WorldSettings.FromInts(new[] { 481, 1, 100, 100, 100, 100, 100, 100 }));
        }
    }

    public class TerrainMathTests
    {
        /// <summary>
        /// Returns the largest height difference between neighbours along either axis, with
        /// diagonals not counted.
        /// </summary>
        private static float MaxStep(float[,] h)
        {
            float max = 0f;
            for (int j = 0; j < h.GetLength(1); j++)
                for (int i = 0; i < h.GetLength(0); i++)
                {
                    if (i > 0) max = Math.Max(max, Math.Abs(h[i, j] - h[i - 1, j]));
                    if (j > 0) max = Math.Max(max, Math.Abs(h[i, j] - h[i, j - 1]));
                }
            return max;
        }

        [Fact]
        public void LimitSlopeKeepsEveryStepWithinTheLimit()
        {
            var rng = new Random(7);
            var h = new float[30, 30];
            for (int j = 0; j < 30; j++)
                for (int i = 0; i < 30; i++)
                    h[i, j] = (float)rng.NextDouble() * 60f;
            // tan 40° ≈ 0.839, times 12 is about 10.07, and divided by √2 gives a step of about
            // 7.12 m.
            float step = (float)(Math.Tan(40 * Math.PI / 180) * 12 / Math.Sqrt(2));
            // Random heights up to 60 m break the limit first, so the next assertion shows
            // LimitSlope actually changed something.
            Assert.True(MaxStep(h) > step);
            Assert.True(MaxStep(TerrainMath.LimitSlope(h, 40f)) <= step + 1e-3f);
        }

        [Fact]
        public void LimitSlopeLeavesAGentleSurfaceAlone()
        {
            var h = new float[10, 10];
            for (int j = 0; j < 10; j++)
                for (int i = 0; i < 10; i++)
                    h[i, j] = i * 2f + j;
            var limited = TerrainMath.LimitSlope(h, 40f);
            for (int j = 0; j < 10; j++)
                for (int i = 0; i < 10; i++)
                    Assert.Equal(h[i, j], limited[i, j], 3);
        }

        [Fact]
        public void ApplyHeightsMapsChangedCellsBackToNoise()
        {
            var noise = new float[,] { { 0.2f, 0.9f } };
            var before = new float[,] { { 10f, 45f } };
            var after = new float[,] { { 10f, 25f } };
            // Height is noise squared times 50, so 25 m is noise √0.5.
            TerrainMath.ApplyHeights(noise, before, after, x => x * x, 1f, 50f);
            // By the noise-squared rule, 0.2 would be 2 m rather than 10 m, yet the noise is kept,
            // because its height did not change.
            Assert.Equal(0.2f, noise[0, 0]);
            Assert.Equal(Math.Sqrt(0.5), noise[0, 1], 3);
        }
    }
}
