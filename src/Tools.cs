/*
 * Static helpers for input edge detection, embedded resource loading and the 2D and 3D geometry
 * used for collision and portal visibility. The key and mouse edge checks compare the current
 * state with the old states stored on Tools.MainGame, so that field must be assigned before any of
 * them run. WallCollide builds on the smaller helpers: it projects with ProjectPointToPlane, tests
 * the projection with PointWithinRect, and measures with PlanePointDistance and NormalSide.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

using System;
using System.Reflection;

namespace DimensionalDungeon3D {
    public static class Tools {
        /// <summary>
        /// Source of the old keyboard and mouse states read by the four edge checks; while it is
        /// null, each of them throws a NullReferenceException.
        /// </summary>
        public static MainGame MainGame;

        /// <summary>
        /// True only on the change from up in the stored old state to down now, so a held key
        /// reports a press once.
        /// </summary>
        public static bool GetPressed(this KeyboardState keyboard, Keys key) =>
            keyboard.IsKeyDown(key) && !MainGame.oldKeyboard.IsKeyDown(key);

        public static bool GetPressed(this MouseState mouse, MouseKeys key) =>
            mouse.IsKeyDown(key) && !MainGame.oldMouse.IsKeyDown(key);

        /// <summary>
        /// The reverse change: down in the old state and up now.
        /// </summary>
        public static bool GetReleased(this KeyboardState keyboard, Keys key) =>
            !keyboard.IsKeyDown(key) && MainGame.oldKeyboard.IsKeyDown(key);

        public static bool GetReleased(this MouseState mouse, MouseKeys key) =>
            !mouse.IsKeyDown(key) && MainGame.oldMouse.IsKeyDown(key);

        /// <summary>
        /// Maps the enum to the matching ButtonState; any value outside the five members falls back
        /// to Released and reads as not down.
        /// </summary>
        public static bool IsKeyDown(this MouseState mouse, MouseKeys key) => key switch {
            MouseKeys.Left => mouse.LeftButton,
            MouseKeys.Right => mouse.RightButton,
            MouseKeys.Middle => mouse.MiddleButton,
            MouseKeys.Extra1 => mouse.XButton1,
            MouseKeys.Extra2 => mouse.XButton2,
            _ => ButtonState.Released
        } == ButtonState.Pressed;

        public enum MouseKeys {
            Left,
            Right,
            Middle,
            Extra1,
            Extra2
        }

        /// <summary>
        /// Z component of the 3D cross product of the two vectors lifted into the plane. It is
        /// positive when right lies counterclockwise of left, e.g. (1,0) and (0,1) give 1, and zero
        /// when they are parallel.
        /// </summary>
        public static float Vector2Cross(Vector2 left, Vector2 right)
            => left.X * right.Y - left.Y * right.X;

        /// <summary>
        /// Turns slashes into dots, so "maps/a.txt" becomes DimensionalDungeon3D.data.maps.a.txt;
        /// GetManifestResourceStream returns null when no resource has that name.
        /// </summary>
        public static System.IO.Stream LoadFile(string path) =>
            Assembly.GetExecutingAssembly().GetManifestResourceStream("DimensionalDungeon3D.data." + path.Replace("/", "."));

        /// <summary>
        /// Solves aStart + s*aDelta = bStart + t*bDelta and returns (s, t), or null when the lines
        /// are parallel (drn is zero, collinear included) or when s falls outside (0,1] or t
        /// outside [0,1].
        /// </summary>
        public static Vector2? DetermineLineIntersection(Vector2 aStart, Vector2 aDelta, Vector2 bStart, Vector2 bDelta) {
            float drn = Vector2Cross(aDelta, bDelta);
            if (drn == 0) return null;
            Vector2 diff = bStart - aStart;
            // a equals s*drn and b equals t*drn, so the ranges are checked before dividing, with
            // the bounds flipped when drn is negative. Example: a from (0,0) by (2,0) and b from
            // (1,-1) by (0,2) give drn 4, a 2 and b 2, which returns (0.5, 0.5).
            float a = Vector2Cross(diff, bDelta);
            if (drn > 0 ? a <= 0 || a > drn : a >= 0 || a < drn) return null;
            float b = Vector2Cross(diff, aDelta);
            if (drn > 0 ? b < 0 || b > drn : b > 0 || b < drn) return null;
            return new Vector2(a, b) / drn;
        }

        /// <summary>
        /// Null when neither end of the move projects onto the wall segment. Otherwise it reports a
        /// hit when the move crosses the wall line or ends within thickness of it, with X set to
        /// the end point's unsigned distance. That distance is a true length only for a unit
        /// wallNormal.
        /// </summary>
        public static Vector2? WallCollide(Vector2 moveStart,
                                           Vector2 moveDelta,
                                           Vector2 wallStart,
                                           Vector2 wallDelta,
                                           Vector2 wallNormal,
                                           float thickness = 0.1f) {
            bool aWithin = PointWithinRect(ProjectPointToPlane(moveStart, wallStart, wallNormal),
                                           Vector2.Min(wallStart, wallStart + wallDelta),
                                           Vector2.Max(wallStart, wallStart + wallDelta));
            bool bWithin = PointWithinRect(ProjectPointToPlane(moveStart + moveDelta, wallStart, wallNormal),
                                           Vector2.Min(wallStart, wallStart + wallDelta),
                                           Vector2.Max(wallStart, wallStart + wallDelta));
            if (!aWithin && !bWithin) return null;
            float dist = Math.Abs(PlanePointDistance(moveStart + moveDelta, wallStart, wallNormal));
            if (NormalSide(moveStart, wallStart, wallNormal) != NormalSide(moveStart + moveDelta, wallStart, wallNormal) ||
                dist < thickness) {
                return new Vector2(dist, float.NaN); // NAN represents the distance along the wall, here unfortunately disabled as i want to return a maximum of 2 numbers
            }
            return null;
        }

        /// <summary>
        /// Uses a strict comparison, so a point on the plane counts as not on the normal side.
        /// </summary>
        public static bool NormalSide(Vector3 point, Vector3 planePoint, Vector3 planeNormal)
            => Vector3.Dot(point, planeNormal) > Vector3.Dot(planePoint, planeNormal);

        public static bool NormalSide(Vector2 point, Vector2 planePoint, Vector2 planeNormal)
            => Vector2.Dot(point, planeNormal) > Vector2.Dot(planePoint, planeNormal);

        /// <summary>
        /// Signed, positive on the normal side, and scaled by the normal's length.
        /// </summary>
        public static float PlanePointDistance(Vector3 point, Vector3 planePoint, Vector3 planeNormal)
            => Vector3.Dot(point, planeNormal) - Vector3.Dot(planePoint, planeNormal);

        public static float PlanePointDistance(Vector2 point, Vector2 planePoint, Vector2 planeNormal)
            => Vector2.Dot(point, planeNormal) - Vector2.Dot(planePoint, planeNormal);

        /// <summary>
        /// Gives a top-down view that keeps X and Z and drops the height.
        /// </summary>
        public static Vector2 ToVector2(Vector3 v) => new (v.X, v.Z);

        public static Vector3 ProjectPointToPlane(Vector3 point, Vector3 planePoint, Vector3 planeNormal)
            => point - planeNormal * PlanePointDistance(point, planePoint, planeNormal);

        public static Vector2 ProjectPointToPlane(Vector2 point, Vector2 planePoint, Vector2 planeNormal)
            => point - planeNormal * PlanePointDistance(point, planePoint, planeNormal);

        /// <summary>
        /// One axis is inclusive and the other strict, in either combination, so edges count but
        /// exact corners do not. For a flat rect whose min Y equals its max Y, such as a wall along
        /// X, only the second clause can pass, and the point must lie strictly between the ends in
        /// X.
        /// </summary>
        public static bool PointWithinRect(Vector2 point, Vector2 rectangleMinCorner, Vector2 rectangleMaxCorner)
            => (point.X >= rectangleMinCorner.X && point.X <= rectangleMaxCorner.X &&
                                 point.Y > rectangleMinCorner.Y && point.Y < rectangleMaxCorner.Y) ||
               (point.X > rectangleMinCorner.X && point.X < rectangleMaxCorner.X &&
                             point.Y >= rectangleMinCorner.Y && point.Y <= rectangleMaxCorner.Y);
    }
}
