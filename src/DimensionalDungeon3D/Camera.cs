/*
 * Keeps a first-person camera's position, its yaw (X) and pitch (Y) in degrees, and its field of
 * view in degrees. It turns these into level walking directions and the matrices used for
 * rendering. WorldViewProjection chains a translation by the negated position, then yaw, then
 * pitch, then a perspective projection. The viewport and fog distance are read from
 * Program.MainGame on each access.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace DimensionalDungeon3D
{
    public class Camera
    {
        public Vector3 position;
        public Vector2 yawpitch;
        public float fov;



        private GraphicsDevice GraphicsDevice
        {
            get { return Program.MainGame.GraphicsDevice; }
        }


        public Camera(Vector3 position, Vector2 yawpitch, float fov)
        {
            this.position = position;
            this.yawpitch = yawpitch;
            this.fov = fov;
        }

        public Vector3 WalkForwardDirection
        {
            get
            {
                // Only yaw is used, so walking stays level at any pitch; the angle is negated to
                // invert the view's yaw rotation.
                return Vector3.Transform(Vector3.Forward,
                                         Matrix.CreateRotationY(-MathHelper.ToRadians(yawpitch.X)));
            }
        }

        public Vector3 WalkRightDirection
        {
            get
            {
                return Vector3.Transform(Vector3.Right,
                                         Matrix.CreateRotationY(-MathHelper.ToRadians(yawpitch.X)));
            }
        }



        public Matrix WorldMatrix
        {
            get
            {
                // Shifting the world by the negated position puts the camera at the origin before
                // any rotation.
                return Matrix.CreateTranslation(-position);
            }
        }

        public Matrix ViewMatrix
        {
            get
            {
                // XNA multiplies row vectors left to right, so yaw is applied before pitch.
                return Matrix.CreateRotationY(MathHelper.ToRadians(yawpitch.X)) *
                       Matrix.CreateRotationX(MathHelper.ToRadians(yawpitch.Y));
            }
        }

        public Matrix ProjectionMatrix
        {
            get
            {
                // The far plane sits 10 units past fogEnd, so geometry at full fog distance stays
                // inside the frustum.
                return Matrix.CreatePerspectiveFieldOfView(
                    MathHelper.ToRadians(fov),
                    GraphicsDevice.Viewport.AspectRatio,
                    0.001f,
                    Program.MainGame.fogEnd + 10
                );
            }
        }

        public Matrix WorldViewProjection
        {
            get
            {
                // In this order, points are translated, then rotated, then projected.
                return WorldMatrix * ViewMatrix * ProjectionMatrix;
            }
        }


    }
}
