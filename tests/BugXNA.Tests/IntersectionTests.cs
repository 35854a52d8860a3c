/*
 * Checks Intersection.RayTriangleIntersect against one right triangle in the z = 0 plane with legs
 * of length 1. Each case fires a ray along a unit axis, so a returned t equals the distance
 * travelled; hits, misses on each barycentric bound, and back-face, parallel and behind cases are
 * covered.
 */
using Collision;
using Microsoft.Xna.Framework;
using Xunit;

namespace BugXNA.Tests
{
    public class IntersectionTests
    {
        // 正面（時計回り）は -Z 方向に進むレイから見える: 交点 (x, y, 0) で u = y, v = x
        static readonly Vector3 V0 = Vector3.Zero, V1 = Vector3.UnitY, V2 = Vector3.UnitX;

        static bool Hit(Vector3 from, Vector3 dir, out float t)
        {
            return Intersection.RayTriangleIntersect(new Ray(from, dir), V0, V1, V2, out t);
        }

        [Fact]
        public void RayThroughTriangleHitsAtItsDistance()
        {
            Assert.True(Hit(new Vector3(0.25f, 0.25f, 5), -Vector3.UnitZ, out float t));
            // The ray starts 5 above the plane and moves 1 per unit of t, so t must be 5 to four
            // decimals.
            Assert.Equal(5f, t, 4);
        }

        [Theory]
        [InlineData(0.25f, -0.5f)]   // u < 0
        [InlineData(0.25f, 1.5f)]    // u > 1
        [InlineData(-0.5f, 0.25f)]   // v < 0
        [InlineData(0.8f, 0.8f)]     // u + v > 1
        public void RayBesideTriangleMisses(float x, float y)
        {
            Assert.False(Hit(new Vector3(x, y, 5), -Vector3.UnitZ, out _));
        }

        [Fact]
        public void BackFaceParallelAndBehindMiss()
        {
            // First case meets the back face, second runs inside the plane parallel to it, and
            // third points away from a triangle that lies behind its origin.
            Assert.False(Hit(new Vector3(0.25f, 0.25f, -5), Vector3.UnitZ, out _));
            Assert.False(Hit(new Vector3(-1, 0.25f, 0), Vector3.UnitX, out _));
            Assert.False(Hit(new Vector3(0.25f, 0.25f, -5), -Vector3.UnitZ, out _));
        }
    }
}
