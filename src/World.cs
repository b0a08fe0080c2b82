/*
 * Holds the level as plain quads plus linked portal pairs and draws it with recursive stencil
 * portal rendering. Quads are built from (centre, normal, half-size) definitions into four corners
 * ordered for a triangle strip, and every draw goes through DrawQuad. Portals share one index
 * space: an even index is Item1 of pair index/2 and an odd index is Item2, and GetAllVertices
 * places that space after the plain quads. For each visible portal, Draw marks its pixels in the
 * stencil, moves the camera to the partner portal, draws again at depth + 1 inside the mark, then
 * unmarks it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using System;
using System.Collections.Generic;
using System.Linq;

using static DimensionalDungeon3D.Tools;

namespace DimensionalDungeon3D {
    public class World {
        public List<QuadVertices> QuadsVertices;
        /// <summary>
        /// Each pair is linked, so looking into one portal shows the scene from the other.
        /// </summary>
        public List<Tuple<QuadVertices, QuadVertices>> PortalPairVerticies;
        /// <summary>
        /// Created once and overwritten with four new vertices by every DrawQuad call.
        /// </summary>
        readonly VertexBuffer quadVertexBuffer;

        /// <summary>
        /// Follows the same order as GetAllVertices: plain quads first, then each pair's Item1
        /// followed by its Item2.
        /// </summary>
        public IEnumerable<QuadVertices> AllVertices => QuadsVertices.Concat(PortalPairVerticies.SelectMany(tuple => new[] { tuple.Item1, tuple.Item2 }));
        public int AllVerticesCount => QuadsVertices.Count + PortalPairVerticies.Count * 2;

        public QuadVertices GetAllVertices(int index) {
            // Indices past the plain quads move into portal index space. With 3 quads, index 4 is
            // portal 1, the Item2 of pair 0. Out-of-range indices throw from the list indexer.
            if (index >= QuadsVertices.Count) return PortalVertices(index - QuadsVertices.Count);
            return QuadsVertices[index];
        }

        public QuadVertices PortalVertices(int index) {
            if (index % 2 != 0) return PortalPairVerticies[index / 2].Item2;
            return PortalPairVerticies[index / 2].Item1;
        }

        public World(List<QuadVertices> QuadsVertices, List<Tuple<QuadVertices, QuadVertices>> PortalPairVerticies) {
            this.QuadsVertices = QuadsVertices;
            this.PortalPairVerticies = PortalPairVerticies;
            // Requires Program.MainGame and its GraphicsDevice to exist already.
            quadVertexBuffer = new VertexBuffer(Program.MainGame.GraphicsDevice, typeof(VertexPositionColor), 4, BufferUsage.WriteOnly);
        }

        public static World CreateWorld(List<Tuple<Vector3, Vector3, Vector2>> Quads, List<Tuple<Tuple<Vector3, Vector3, Vector2>, Tuple<Vector3, Vector3, Vector2>>> Portals)
            => new (
                Quads.Select(x => CreateQuadFromDefinition(x)).ToList(),
                Portals.Select(x => new Tuple<QuadVertices, QuadVertices>(CreateQuadFromDefinition(x.Item1), CreateQuadFromDefinition(x.Item2))).ToList()
            );

        /// <summary>
        /// up and side are half-extents, so the quad spans twice their lengths. The corner order
        /// gives a strip: Item1 to Item2 runs along up, Item1 to Item3 runs along side, and Item1
        /// and Item4 are opposite corners. Example: centre zero, up (0,1,0) and side (1,0,0) give
        /// (-1,-1,0), (-1,1,0), (1,-1,0), (1,1,0).
        /// </summary>
        public static QuadVertices CreateQuadVertices(Vector3 centre, Vector3 up, Vector3 side) {
            return new QuadVertices(
                centre - side - up,
                centre - side + up,
                centre + side - up,
                centre + side + up
            );
        }

        /// <summary>
        /// depth counts the portals passed through. throughportal is the portal index of the portal
        /// the camera now stands at, skipped so it does not cover the view. clipPlane is a (point,
        /// normal) pair that goes to the shader and to culling, while sideClipPlanes are only used
        /// for culling.
        /// </summary>
        public void Draw(GraphicsDevice graphics, Effect effect, Camera camera, int depth = 0, int? throughportal = null, Tuple<Vector3, Vector3> clipPlane = null, Tuple<Tuple<Vector3, Vector3>, Tuple<Vector3, Vector3>> sideClipPlanes = null) {
            if (sideClipPlanes == null) sideClipPlanes = new Tuple<Tuple<Vector3, Vector3>, Tuple<Vector3, Vector3>>(null, null);

            // draws world
            for (int i = 0; i < QuadsVertices.Count; i++) {
                if (QuadInView(camera, QuadsVertices[i], new List<Tuple<Vector3, Vector3>>() { clipPlane, sideClipPlanes.Item1, sideClipPlanes.Item2 }))
                    DrawQuad(graphics, QuadsVertices[i], new Color(0, 0, 0), effect, camera, clipPlane);
            }

            // draws portals and returned to world from portals
            for (int i = 0; i < PortalPairVerticies.Count * 2; i++) {
                if (throughportal is null || throughportal != i) {
                    var PortalPair = PortalPairVerticies[i / 2];
                    QuadVertices Portal = i % 2 == 0 ? PortalPair.Item1 : PortalPair.Item2;

                    if (depth < Program.MainGame.maxPortalDepth) {
                        if (QuadInView(camera, Portal, new List<Tuple<Vector3, Vector3>>() { clipPlane, sideClipPlanes.Item1, sideClipPlanes.Item2 })) {
                            // optimisation causing way too many bugs 
                            if (Program.MainGame.testPortalVisibility) {
                                var blocked = false;

                                Vector2 cameraPos = new (camera.position.X, camera.position.Z);
                                Vector2 portalSideA = new (Portal.Item1.X, Portal.Item1.Z);
                                Vector2 portalSideB = new (Portal.Item3.X, Portal.Item3.Z);

                                bool determineQuadBlocking(QuadVertices quadVertices) {
                                    // Item1 and Item2 differ only by the up vector, which has no Y
                                    // for quads built from a zero normal.
                                    if (quadVertices.Item1.Y == quadVertices.Item2.Y) return false; // ignore floor / ceiling
                                    Vector2 A = new (quadVertices.Item1.X, quadVertices.Item1.Z);
                                    Vector2 C = new (quadVertices.Item3.X, quadVertices.Item3.Z);
                                    if (clipPlane != null) {
                                        // Walls with either end behind the clip plane are not
                                        // counted as blockers.
                                        if (Vector2.Dot(A, ToVector2(clipPlane.Item2)) < Vector3.Dot(clipPlane.Item1, clipPlane.Item2) ||
                                            Vector2.Dot(C, ToVector2(clipPlane.Item2)) < Vector3.Dot(clipPlane.Item1, clipPlane.Item2)) {
                                            return false;
                                        }
                                    }
                                    Vector2 quadSide = C - A;

                                    // A wall hides the portal only when both sight lines, from the
                                    // camera to the portal's bottom corners Item1 and Item3, cross
                                    // it or end at one of its endpoints. blocked belongs to the
                                    // enclosing scope, so once it is set it stays set and ends
                                    // both loops.
                                    if (portalSideA == A || portalSideA == C || DetermineLineIntersection(A, quadSide, cameraPos, portalSideA - cameraPos) != null) {
                                        if (portalSideB == A || portalSideB == C || DetermineLineIntersection(A, quadSide, cameraPos, portalSideB - cameraPos) != null) {
                                            blocked = true;
                                        }
                                    }
                                    return blocked;
                                }

                                foreach (var q in QuadsVertices) {
                                    if (determineQuadBlocking(q)) break;
                                }

                                if (blocked) continue;

                                for (int j = 0; j < PortalPairVerticies.Count; j++) {
                                    // Skips the portal being tested and the portal the camera
                                    // stands at, so neither can block itself.
                                    if (2 * j != i && !(throughportal is not null && 2 * j == throughportal)) {
                                        if (determineQuadBlocking(PortalPairVerticies[j].Item1)) break;
                                    }
                                    if (2 * j + 1 != i && !(throughportal is not null && 2 * j + 1 == throughportal)) {
                                        if (determineQuadBlocking(PortalPairVerticies[j].Item2)) break;
                                    }
                                }

                                if (blocked) continue;
                            }

                            // background; this ensures things are not rendered through portals until they are rendered through the portal
                            graphics.BlendState = new () {
                                ColorWriteChannels = ColorWriteChannels.None,
                            };
                            // First pass: with colour writes off, each visible portal pixel whose
                            // stencil equals depth is raised to depth + 1, marking where the next
                            // level may draw. The depth test still applies, so parts behind nearer
                            // walls stay unmarked.
                            graphics.DepthStencilState = new () {
                                StencilEnable = true,
                                ReferenceStencil = depth, // stencil to 0
                                StencilFunction = CompareFunction.Equal,
                                StencilPass = StencilOperation.IncrementSaturation,
                                DepthBufferWriteEnable = false, // depth for portals does not matter as it is before anything
                            };

                            DrawQuad(graphics, Portal, new Color(229, 0, 0), effect, camera, clipPlane); // 229 is not a mistake to get correct hue
                            graphics.BlendState = BlendState.Opaque;

                            // draw background
                            graphics.DepthStencilState = new () {
                                StencilEnable = true,
                                ReferenceStencil = depth + 1, // stencil set to 1
                                StencilFunction = CompareFunction.Equal,
                                DepthBufferFunction = CompareFunction.Always,
                                DepthBufferWriteEnable = true,
                            };

                            // For a view matrix made of rotation and translation, the transpose
                            // maps view axes back to world directions, so the quad below faces the
                            // camera.
                            var m = Matrix.Transpose(camera.ViewMatrix);
                            // Second pass: a 5000-half-size quad at fogEnd in front of the camera,
                            // drawn with depth Always and only where the stencil is depth + 1. It
                            // paints the background colour and overwrites the depth in the marked
                            // region, so the current level's nearer depth no longer hides the
                            // scene seen through the portal.
                            DrawQuad(graphics, CreateQuadVertices(camera.position + Vector3.Transform(Vector3.Forward, m) * Program.MainGame.fogEnd, Vector3.Transform(Vector3.Up, m) * 5000, Vector3.Transform(Vector3.Right, m) * 5000), Program.MainGame.backgroundColour, effect, camera);

                            graphics.DepthStencilState = new () {
                                StencilEnable = true,
                                ReferenceStencil = depth + 1, // stencil set to 1
                                StencilFunction = CompareFunction.Equal,
                            };

                            // The partner portal, where the transformed camera comes out.
                            var inPortal = i % 2 == 0 ? PortalPair.Item2 : PortalPair.Item1;
                            // The looked-at portal becomes the method's inPortal and its partner
                            // becomes outPortal.
                            var transformedCamera = TransformCameraThroughPortal(camera, Portal, inPortal);

                            // Gives +1 when the portal lies along its own normal from the camera.
                            // It sets which way the clip plane normals point, to match the face
                            // being seen.
                            int side = MathF.Sign(Vector3.Dot(Portal.Item1 - camera.position, GetNormal(Portal)));

                            Tuple<Vector3, Vector3> portalClipPlane = new (inPortal.Item1, GetNormal(inPortal) * side);
                            // These are vertical planes through the transformed camera and the
                            // partner's two bottom corners, with normals of opposite sign,
                            // bounding the wedge visible through the opening.
                            Tuple<Tuple<Vector3, Vector3>, Tuple<Vector3, Vector3>> portalSideClipPlanes = new (new (transformedCamera.position, Vector3.Normalize(Vector3.Cross(inPortal.Item1 - transformedCamera.position, Vector3.Up)) * side), new (transformedCamera.position, -Vector3.Normalize(Vector3.Cross(inPortal.Item3 - transformedCamera.position, Vector3.Up)) * side));

                            // i + 1 - 2 * (i % 2) is the partner index, so 2 becomes 3 and 3
                            // becomes 2.
                            Draw(graphics, effect, transformedCamera, depth + 1, i + 1 - 2 * (i % 2), portalClipPlane, portalSideClipPlanes);
                            
                            graphics.BlendState = new () {
                                ColorWriteChannels = ColorWriteChannels.None,
                            };
                            // Third pass: drawing the portal again lowers its stencil back to
                            // depth and writes the portal's own depth, so later geometry at this
                            // level is hidden behind the portal surface.
                            graphics.DepthStencilState = new () {
                                StencilEnable = true,
                                ReferenceStencil = depth + 1, // set to reference
                                StencilFunction = CompareFunction.Equal,
                                StencilPass = StencilOperation.DecrementSaturation,
                                DepthBufferFunction = CompareFunction.Always,
                                DepthBufferWriteEnable = true,
                            };
                            DrawQuad(graphics, Portal, Program.MainGame.backgroundColour, effect, camera, clipPlane);

                            graphics.BlendState = BlendState.Opaque;
                            graphics.DepthStencilState = new () {
                                StencilEnable = false,
                            };
                        }
                    }
                    else if (QuadInView(camera, Portal, new List<Tuple<Vector3, Vector3>>() { clipPlane, sideClipPlanes.Item1, sideClipPlanes.Item2 })) {
                        DrawQuad(graphics, Portal, new Color(229, 0, 0), effect, camera, clipPlane); // 229 is not a mistake to get correct hue
                    }
                }
            }
        }
            
        public void DrawQuad(GraphicsDevice graphics, QuadVertices quad, Color colour, Effect effect, Camera camera, Tuple<Vector3, Vector3> clipPlane = null) {
            Program.MainGame.draws++;

            effect.Parameters["worldViewProjection"].SetValue(camera.WorldViewProjection);

            // A null clip plane is sent to the shader as a zero point and a zero normal.
            effect.Parameters["clipPlanePoint"].SetValue(clipPlane?.Item1 ?? Vector3.Zero);
            effect.Parameters["clipPlaneNormal"].SetValue(clipPlane?.Item2 ?? Vector3.Zero);
            effect.Parameters["cameraPosition"].SetValue(camera.position);

            // Refills the shared buffer each call, so every quad costs its own SetData and draw.
            quadVertexBuffer.SetData(new VertexPositionColor[] {
                new VertexPositionColor(quad.Item1, colour),
                new VertexPositionColor(quad.Item2, colour),
                new VertexPositionColor(quad.Item3, colour),
                new VertexPositionColor(quad.Item4, colour),
            });

            graphics.SetVertexBuffer(quadVertexBuffer);
            
            foreach (EffectPass pass in Program.MainGame.effect.CurrentTechnique.Passes) {
                pass.Apply();

                // needs to be in this order to get facing correct as by default culls counterclockwise i need them to be clockwise
                graphics.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
            }
        }
        public bool QuadInView(Camera camera, QuadVertices quad, List<Tuple<Vector3, Vector3>> clipPlanes = null) {
            bool clipped(Vector3 point, Tuple<Vector3, Vector3> clipPlane) => !NormalSide(point, clipPlane.Item1, clipPlane.Item2);
            // The box takes X and Z from the opposite corners Item1 and Item4 but uses a fixed Y
            // range of -1 to 1, whatever the quad's height.
            if (new BoundingFrustum(camera.WorldViewProjection).Contains(new BoundingBox(new (Math.Min(quad.Item1.X, quad.Item4.X), -1, Math.Min(quad.Item1.Z, quad.Item4.Z)), new (Math.Max(quad.Item1.X, quad.Item4.X), 1, Math.Max(quad.Item1.Z, quad.Item4.Z)))) == ContainmentType.Disjoint) {
                return false;
            }
            if (clipPlanes != null) {
                foreach (var clipPlane in clipPlanes) {
                    // A quad is culled only when all four corners are off the normal side; corners
                    // on the plane count as off because NormalSide is strict.
                    if (clipPlane != null)
                        if (clipped(quad.Item1, clipPlane) && clipped(quad.Item2, clipPlane) && clipped(quad.Item3, clipPlane) && clipped(quad.Item4, clipPlane)) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Rotates about Y by the signed angle between the two portal normals and places the camera
        /// at the same offset from outPortal.Item1 that it had from inPortal.Item1, turned by that
        /// angle. Yaw grows by the angle in degrees, while pitch and fov carry over.
        /// </summary>
        public Camera TransformCameraThroughPortal(Camera camera, QuadVertices inPortal, QuadVertices outPortal) {
            Vector3 entryNormal = GetNormal(inPortal);
            Vector3 exitNormal = GetNormal(outPortal);

            // The sign of the cross product's Y picks the turn direction; parallel or opposite
            // normals give 0, which is treated as +1. Example: exit (1,0,0) and entry (0,0,-1)
            // give cross Y 1 and dot 0, so the angle is π/2 and yaw grows by 90.
            int cross = MathF.Sign(Vector3.Cross(exitNormal, entryNormal).Y);

            // The clamp stops rounding just past ±1 from making Acos return NaN.
            float angle = MathF.Acos(Math.Clamp(Vector3.Dot(exitNormal, entryNormal), -1, 1)) * (cross == 0 ? 1 : cross);

            return new Camera(
                outPortal.Item1 + Vector3.Transform(camera.position - inPortal.Item1, Matrix.CreateRotationY(-angle)),
                camera.yawpitch + new Vector2(MathHelper.ToDegrees(angle), 0),
                fov: camera.fov
            );
        }

        /// <summary>
        /// Crosses the up edge with the side edge. For a wall built from a horizontal unit normal n
        /// with positive sizes, this comes out as -n.
        /// </summary>
        public Vector3 GetNormal(QuadVertices quad) => Vector3.Normalize(Vector3.Cross(quad.Item2 - quad.Item1, quad.Item3 - quad.Item1));

        public Vector3 GetNormal(int quadIndex) => GetNormal(GetAllVertices(quadIndex));

        internal static QuadVertices CreateQuadFromDefinition(Tuple<Vector3, Vector3, Vector2> quad) {
            Vector3 centre = quad.Item1;
            Vector3 normal = quad.Item2;
            Vector2 size = quad.Item3;
            
            // A zero normal makes a flat floor or ceiling quad, with up along Z and side along X.
            // Otherwise up is world up and side is horizontal and perpendicular to the normal,
            // e.g. normal (0,0,1) gives side (1,0,0).
            var up = normal == Vector3.Zero ? Vector3.UnitZ : Vector3.Up;
            var side = normal == Vector3.Zero ? Vector3.UnitX : Vector3.Normalize(Vector3.Cross(up, normal));
            return CreateQuadVertices(centre, up * size.Y, side * size.X);
        }
    }
}
