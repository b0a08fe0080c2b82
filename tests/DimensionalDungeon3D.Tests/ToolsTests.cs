/*
 * Unit tests for the static geometry helpers in Tools, which build no game. They check where a
 * move crosses a line, how WallCollide reports a move that crosses or comes close to a wall
 * segment, and which points count as inside a rectangle.
 */
using DimensionalDungeon3D;
using Microsoft.Xna.Framework;
using Xunit;

namespace DimensionalDungeon3D.Tests {
    public class ToolsTests {
        [Fact]
        public void DetermineLineIntersection_GivesTheFractionAlongEachLineOrNull() {
            // a move from (0,0) to (2,0) crosses the line from (1,-1) to (1,3) halfway along the move and a quarter along the line
            Assert.Equal(new Vector2(0.5f, 0.25f), Tools.DetermineLineIntersection(Vector2.Zero, new Vector2(2, 0), new Vector2(1, -1), new Vector2(0, 4)));
            Assert.Null(Tools.DetermineLineIntersection(Vector2.Zero, new Vector2(0.5f, 0), new Vector2(1, -1), new Vector2(0, 4))); // stops short
            Assert.Null(Tools.DetermineLineIntersection(Vector2.Zero, new Vector2(2, 0), new Vector2(1, 1), new Vector2(0, 4))); // passes beside
            // Parallel lines never meet, so the result is null.
            Assert.Null(Tools.DetermineLineIntersection(Vector2.Zero, new Vector2(2, 0), new Vector2(0, 1), new Vector2(2, 0))); // parallel
            // A move that starts exactly on the line does not count as crossing it.
            Assert.Null(Tools.DetermineLineIntersection(new Vector2(1, 0), new Vector2(1, 0), new Vector2(1, -1), new Vector2(0, 4))); // starts on it
        }

        [Fact]
        public void WallCollide_CatchesCrossingAndComingTooCloseOnlyAlongTheWall() {
            Vector2 wallStart = new Vector2(1, 0), wallDelta = new Vector2(0, 2), normal = new Vector2(-1, 0);
            // The wall is the segment x = 1 from z 0 to 2, with its normal toward -x. Going by X:
            // a crossing gives 0.5, ending at 0.95 gives 0.05, and ending at 0.8 gives null.
            Vector2? crossed = Tools.WallCollide(new Vector2(0.5f, 1), new Vector2(1, 0), wallStart, wallDelta, normal);
            Assert.Equal(0.5f, crossed.Value.X, 4);
            Assert.Equal(0.05f, Tools.WallCollide(new Vector2(0.5f, 1), new Vector2(0.45f, 0), wallStart, wallDelta, normal).Value.X, 4);
            Assert.Null(Tools.WallCollide(new Vector2(0.5f, 1), new Vector2(0.3f, 0), wallStart, wallDelta, normal));
            // At z 3 the path passes beyond the end of the segment, so nothing collides.
            Assert.Null(Tools.WallCollide(new Vector2(0.5f, 3), new Vector2(1, 0), wallStart, wallDelta, normal)); // beyond the wall's end
        }

        [Fact]
        public void PointWithinRect_CountsEdgesButNotCorners() {
            Assert.True(Tools.PointWithinRect(new Vector2(0.5f, 0.5f), Vector2.Zero, Vector2.One));
            Assert.True(Tools.PointWithinRect(new Vector2(0, 0.5f), Vector2.Zero, Vector2.One));
            // A corner is outside, although a point on the edge at (0, 0.5) is inside.
            Assert.False(Tools.PointWithinRect(Vector2.Zero, Vector2.Zero, Vector2.One));
            Assert.False(Tools.PointWithinRect(new Vector2(1.5f, 0.5f), Vector2.Zero, Vector2.One));
        }
    }
}
