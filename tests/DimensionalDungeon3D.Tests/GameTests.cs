/*
 * Tests that drive one shared MainGame through real frames, while all tests in the "Game"
 * collection run one at a time. GameFixture builds the game once, registers it in Program.MainGame
 * and runs a first frame. Each test's input goes through helpers: Frame pumps SDL's event loop by
 * reflection, puts the given keys in MonoGame's held-key list and ticks once. Press, Load and
 * Mouse are built on Frame, with Mouse moving the real X pointer through xdotool. Tests then read
 * the game's fields, the back buffer or the pause snapshot, or call private methods by reflection.
 * State carries over between tests, so most tests begin by loading a map.
 */
using DimensionalDungeon3D;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Xunit;

namespace DimensionalDungeon3D.Tests {
    // one game for all: Program.MainGame and Tools.MainGame are static
    public class GameFixture : IDisposable {
        /// <summary>
        /// The only game instance; fields that tests change, such as paused, world and
        /// maxPortalDepth, stay changed for later tests.
        /// </summary>
        public readonly MainGame Game;

        /// <summary>
        /// Program.MainGame is assigned before the first RunOneFrame, so that first frame already
        /// sees the game in the static.
        /// </summary>
        public GameFixture() {
            Game = new MainGame();
            Program.MainGame = Game;
            Game.RunOneFrame();
        }

        public void Dispose() => Game.Dispose();
    }

    /// <summary>
    /// Parallel runs are turned off because every test moves the same window, pointer and held-key
    /// list.
    /// </summary>
    [CollectionDefinition("Game", DisableParallelization = true)]
    public class GameCollection : ICollectionFixture<GameFixture> { }

    [Collection("Game")]
    public class GameTests {
        readonly MainGame game;
        // the keys SDL reports as held: the tests hold keys here, in place of a keyboard
        static readonly List<Keys> heldKeys = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// The empty frame clears keys left held by an earlier test, so the game's previous input
        /// starts out empty.
        /// </summary>
        public GameTests(GameFixture fixture) {
            game = fixture.Game;
            Frame();
        }

        // what Game.Run does for a frame: SDL's events (the window's and the pointer's), then a tick
        void Frame(params Keys[] keys) {
            // Platform and SdlRunLoop are private MonoGame members, reached by name; if a name
            // does not match, GetField or GetMethod returns null and the call throws.
            object platform = typeof(Game).GetField("Platform", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game);
            platform.GetType().GetMethod("SdlRunLoop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(platform, null);
            // The list is cleared first, so a key from the previous frame counts as released
            // unless it is passed again.
            heldKeys.Clear();
            heldKeys.AddRange(keys);
            game.RunOneFrame();
        }

        /// <summary>
        /// A down frame and then an empty frame give both the press and the release edge, so a
        /// toggle fires once for each Press.
        /// </summary>
        void Press(Keys key) {
            Frame(key);
            Frame();
        }

        void Load(string map, bool paused = true) {
            // The map's index in mapNames is used to pick from Buttons, so the two lists must be
            // in the same order; an unknown name gives index -1 and the lookup throws.
            game.Buttons[game.mapNames.FindIndex(x => x.Item2 == map)].Item3();
            game.paused = paused;
            Frame();
        }

        // the real pointer, which MonoGame reads from X
        void Mouse(Point position, string action = "") {
            Rectangle window = game.Window.ClientBounds;
            // The position is relative to the client area and is shifted by the window's screen
            // origin. action adds xdotool commands such as "mousedown 1", and WaitForExit makes
            // the pointer land before the frame reads it.
            Process.Start("xdotool", $"mousemove {window.X + position.X} {window.Y + position.Y} {action}").WaitForExit();
            Frame();
        }

        /// <summary>
        /// Calls the private MovePlayer with a horizontal step (x, z) and null, null, 0, 0 for its
        /// other parameters; the tests check the Camera it returns, with no frame drawn.
        /// </summary>
        Camera Move(Camera camera, float x, float z) =>
            (Camera)typeof(MainGame).GetMethod("MovePlayer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(game, new object[] { camera, new Vector2(x, z), null, null, 0, 0 });

        Color[] Screen(Texture2D texture = null) {
            // The array has the viewport's size, so a texture passed in must have exactly that
            // many pixels for GetData.
            Color[] pixels = new Color[game.GraphicsDevice.Viewport.Width * game.GraphicsDevice.Viewport.Height];
            if (texture == null) game.GraphicsDevice.GetBackBufferData(pixels);
            else texture.GetData(pixels);
            return pixels;
        }

        /// <summary>
        /// Midpoint of the first and fourth corners, which is the quad's centre when those corners
        /// are opposite.
        /// </summary>
        static Vector3 Centre(QuadVertices quad) => (quad.Item1 + quad.Item4) / 2;

        [Fact]
        public void Start_PausedOnNonEuclideanWithAnUprightShadedSnapshotAndFiveButtons() {
            Load("NonEuclidean");
            Assert.True(game.paused);
            Assert.Equal(2, game.maxPortalDepth);
            Assert.Equal(5, game.Buttons.Count);
            Assert.Equal(new Vector3(5.5f, 0, 6.5f), game.camera.position);
            // the effect shades the black ceiling brighter than the black floor; upside down, the floor would be on top
            Color[] snapshot = Screen(game.pausedScreen);
            int width = game.pausedScreen.Width;
            // Index 5 * width + 5 is row 5, column 5; Length - 5 * width + 5 is the same column
            // five rows from the bottom.
            Color ceiling = snapshot[5 * width + 5], floor = snapshot[snapshot.Length - 5 * width + 5];
            // floor.R > 0 also checks that the floor is shaded at all, not drawn flat black.
            Assert.True(ceiling.R > floor.R && floor.R > 0, $"ceiling {ceiling}, floor {floor}");
        }

        [Fact]
        public void PauseScreen_EveryLabelIsDrawnWholeOnTopOfItsButton() {
            Load("NonEuclidean");
            Color[] screen = Screen();
            int width = game.GraphicsDevice.Viewport.Width;
            foreach (Tuple<string, Vector4, Action> button in game.Buttons) {
                // the label is scaled to fit nine tenths of its button; its glyphs are brighter than the button
                Vector2 textSize = game.GetTextSize(button.Item1), fit = new Vector2(button.Item2.Z, button.Item2.W) * 0.9f * game.GraphicsDevice.Viewport.Bounds.Size.ToVector2() / textSize;
                Rectangle rect = game.RelativeScreenRectToPixelRect(button.Item2);
                // These are the columns inside the button with any pixel whose red is above 160.
                // The span from first to last must exceed 90% of the scaled label width, so a
                // missing or clipped label fails.
                int[] columns = Enumerable.Range(rect.Left, rect.Width).Where(x => Enumerable.Range(rect.Top, rect.Height).Any(y => screen[y * width + x].R > 160)).ToArray();
                Assert.True(columns.Length > 0 && columns.Last() - columns.First() > 0.9f * textSize.X * Math.Min(fit.X, fit.Y), button.Item1);
            }
        }

        [Fact]
        public void PickMap_ReleasingOnThePressedButtonLoadsItsMapAndElsewhereNothing() {
            Load("NonEuclidean");
            Point original = game.RelativeScreenRectToPixelRect(game.Buttons[1].Item2).Center;
            Point tardis = game.RelativeScreenRectToPixelRect(game.Buttons[2].Item2).Center;
            // Pressing on Original's button and releasing on Tardis's must leave the map
            // unchanged.
            Mouse(original, "mousedown 1");
            Mouse(tardis, "mouseup 1");
            Assert.Equal("NonEuclidean", game.mapName);

            Mouse(original, "mousedown 1");
            Mouse(original, "mouseup 1");
            Assert.Equal("Original", game.mapName);
            Assert.Equal(1, game.maxPortalDepth);
            Assert.Equal(new Vector3(7.5f, 0, 3.5f), game.camera.position);
        }

        [Fact]
        public void PauseAndResume_EscapeTogglesAndPausingTakesAFreshSnapshot() {
            Load("NonEuclidean");
            Press(Keys.Escape);
            Assert.False(game.paused);
            Assert.True(game.draws > 0);
            // each frame's sprite batch is disposed, so the device holds none of them
            var resources = (List<WeakReference>)typeof(GraphicsDevice).GetField("_resources", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game.GraphicsDevice);
            Assert.DoesNotContain(resources, r => r.Target is SpriteBatch);
            RenderTarget2D snapshot = game.pausedScreen;
            Press(Keys.Escape);
            Assert.True(game.paused);
            // Pausing again makes a new snapshot render target and disposes the old one.
            Assert.NotSame(snapshot, game.pausedScreen);
            Assert.True(snapshot.IsDisposed);
        }

        [Fact]
        public void Walk_KeysMoveRelativeToTheViewAndOppositesCancel() {
            Load("NonEuclidean", false);
            Vector3 start = game.camera.position;
            // W cancels S and A cancels D, so the position must stay exactly the same.
            Frame(Keys.W, Keys.S, Keys.A, Keys.D);
            Assert.Equal(start, game.camera.position);
            Frame(Keys.W);
            // At yaw 0, W lowers z and leaves x as it was, so forward is -z.
            Assert.True(game.camera.position.Z < start.Z && game.camera.position.X == start.X);
            game.camera.yawpitch = new Vector2(90, 0); // facing +x, so D walks +z
            start = game.camera.position;
            Frame(Keys.D);
            // X gets a tolerance because a turn of 90 degrees through sine and cosine is not exact
            // in floats.
            Assert.True(game.camera.position.Z > start.Z && Math.Abs(game.camera.position.X - start.X) < 1e-4);
        }

        [Fact]
        public void Look_TheMouseTurnsYawWrappingAndPitchWithinNinety() {
            Load("NonEuclidean", false);
            Point centre = game.GraphicsDevice.Viewport.Bounds.Center;
            game.camera.yawpitch = new Vector2(359, 85);
            // 60 pixels right and down from the centre pushes yaw past 359, where it must wrap to
            // a small value, and pitch past 85, where it must stop at 90.
            Mouse(centre + new Point(60, 60));
            Assert.InRange(game.camera.yawpitch.X, 0, 180);
            Assert.Equal(90, game.camera.yawpitch.Y);
        }

        [Fact]
        public void Walls_StopThePlayerOrLetItSlide() {
            Load("Original");
            // From Original's start, a step of -5 in z is stopped at z 1.1 with x kept. Adding x 1
            // lets the player slide to x 8.5 against the same wall.
            Camera stopped = Move(new Camera(new Vector3(7.5f, 0, 3.5f), Vector2.Zero, 80), 0, -5);
            Assert.Equal(7.5f, stopped.position.X, 4);
            Assert.Equal(1.1f, stopped.position.Z, 4);
            Camera slid = Move(new Camera(new Vector3(7.5f, 0, 3.5f), Vector2.Zero, 80), 1, -5);
            Assert.Equal(8.5f, slid.position.X, 4);
            Assert.Equal(1.1f, slid.position.Z, 4);
        }

        // every wall of room 1 in Test leads into room 2, the player turned to walk on into it
        [Theory]
        [InlineData(0, -2, 0, 90)]    // north wall to the west wall, turning 90
        [InlineData(2, 0, 90, 180)]   // east wall to the north wall, turning 90
        [InlineData(0, 2, 180, 360)]  // south wall to the south wall, turning 180
        [InlineData(-2, 0, 270, 270)] // west wall to the east wall, no turn
        public void Portals_WalkingThroughArrivesAtThePartnerTurned(float x, float z, float yaw, float arrivalYaw) {
            Load("Test");
            // Starting in the middle of room 1 and stepping 2 units toward one wall must end
            // inside room 2, where x is 6 to 9 and z is 1 to 4, facing arrivalYaw.
            Camera camera = Move(new Camera(new Vector3(2.5f, 0, 2.5f), new Vector2(yaw, 0), 80), x, z);
            Assert.InRange(camera.position.X, 6, 9);
            Assert.InRange(camera.position.Z, 1, 4);
            Assert.Equal(arrivalYaw, camera.yawpitch.X, 3);
        }

        [Fact]
        public void Portals_LookingThroughShowsTheLinkedPlaceUpToTheDrawDepthThenRed() {
            Load("NonEuclidean", false);
            int[] red = new int[3];
            for (int depth = 0; depth < 3; depth++) {
                game.maxPortalDepth = depth;
                Frame();
                // A pixel counts as red when R > 2 * (G + 8); when G is 0 that needs R above 16,
                // so near-black pixels do not count.
                red[depth] = Screen().Count(c => c.R > 2 * (c.G + 8));
            }
            // a portal drawn red shrinks and fades as it lies deeper
            Assert.True(red[0] > red[1] && red[1] > red[2] && red[2] > 0, string.Join(", ", red));
        }

        [Fact]
        public void Effect_DropsPixelsBehindTheClipPlaneShowsTheVertexColourAndFogs() {
            Load("NonEuclidean", false);
            Camera camera = new Camera(Vector3.Zero, Vector2.Zero, 80); // looking along -z
            // Draws a red quad facing the camera at z = -distance, with a clip plane through (0,
            // 0, -3) along clipNormal, and returns the centre pixel. With height h and width w,
            // Length / 2 + w / 2 is row h / 2, column w / 2.
            Color centre(float distance, Vector3 clipNormal) {
                game.GraphicsDevice.Clear(Color.Black);
                Tuple<Vector3, Vector3> clipPlane = new Tuple<Vector3, Vector3>(new Vector3(0, 0, -3), clipNormal);
                game.world.DrawQuad(game.GraphicsDevice, World.CreateQuadVertices(new Vector3(0, 0, -distance), Vector3.Up, Vector3.Right), new Color(229, 0, 0), game.effect, camera, clipPlane);
                Color[] pixels = Screen();
                return pixels[pixels.Length / 2 + game.GraphicsDevice.Viewport.Width / 2];
            }
            Color near = centre(5, Vector3.Zero);
            Assert.True(near.R > 150 && near.G < 60, near.ToString());
            // A -z normal keeps the quad at z -5 as drawn, while a +z normal drops it to black. At
            // distance 25, fog leaves at most half the near red but still some.
            Assert.Equal(near, centre(5, -Vector3.UnitZ));
            Assert.Equal(Color.Black, centre(5, Vector3.UnitZ));
            Assert.InRange(centre(25, Vector3.Zero).R, 1, near.R / 2);
        }

        [Fact]
        public void DrawDepth_PlusAndMinusChangeItNeverBelowZero() {
            Load("Original");
            // Original starts at depth 1, so plus gives 2. Three presses of minus would reach -1,
            // but the depth must stop at 0.
            Press(Keys.OemPlus);
            Assert.Equal(2, game.maxPortalDepth);
            for (int i = 0; i < 3; i++) Press(Keys.OemMinus);
            Assert.Equal(0, game.maxPortalDepth);
        }

        [Fact]
        public void FullScreen_FTogglesAndBackToTheWindowSize() {
            Load("NonEuclidean");
            Rectangle window = game.GraphicsDevice.Viewport.Bounds;
            Press(Keys.F);
            Assert.True(game.GraphicsDevice.PresentationParameters.IsFullScreen);
            Assert.Equal(GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width, game.GraphicsDevice.Viewport.Width);
            Press(Keys.F);
            Assert.False(game.GraphicsDevice.PresentationParameters.IsFullScreen);
            Assert.Equal(window, game.GraphicsDevice.Viewport.Bounds);
        }

        [Fact]
        public void ResizedWindow_ThePauseScreenButtonsFollowIt() {
            Load("NonEuclidean");
            Assert.True(game.Window.AllowUserResizing);
            // a resized window gives the game a back buffer of its new size, as here
            GraphicsDeviceManager graphics = (GraphicsDeviceManager)game.Services.GetService(typeof(IGraphicsDeviceManager));
            Point size = game.GraphicsDevice.Viewport.Bounds.Size;
            graphics.PreferredBackBufferWidth = 640;
            graphics.PreferredBackBufferHeight = 640;
            graphics.ApplyChanges();
            Frame();
            // For a 640x640 back buffer, the first button's pixel rectangle must be this one, and
            // the point (320, 527) must hit the fifth button, index 4.
            Assert.Equal(new Rectangle(160, 128, 319, 79), game.RelativeScreenRectToPixelRect(game.Buttons[0].Item2));
            Assert.Equal(4, game.CheckOnButton(new Point(320, 527)));
            graphics.PreferredBackBufferWidth = size.X;
            graphics.PreferredBackBufferHeight = size.Y;
            graphics.ApplyChanges();
        }

        // the start, and each portal pair as the directions its faces look
        [Theory]
        [InlineData("NonEuclidean", 5.5f, 6.5f, "x x,z z")]
        [InlineData("Original", 7.5f, 3.5f, "-x -z")]
        [InlineData("Tardis", 4.5f, 4.5f, "z z")]
        [InlineData("AllConnected", 2.5f, 9.5f, "-x -x,x x,-z -z,z z")]
        [InlineData("Test", 2.5f, 2.5f, "x x,-x z,-x -z,-z z")]
        public void Maps_EachLoadsWithItsStartAndPortalsThatLeadToTheirPartners(string map, float x, float z, string pairs) {
            Load(map);
            Assert.Equal(map, game.mapName);
            Assert.Equal(game.mapNames.First(m => m.Item2 == map).Item3, game.maxPortalDepth);
            Assert.Equal(new Vector3(x, 0, z), game.camera.position);
            World world = game.world;
            string facing(QuadVertices quad) {
                Vector3 normal = world.GetNormal(quad);
                // A normal becomes an axis name, with "-" when X + Z is negative; for example (0,
                // 0, -1) gives "-z".
                return (normal.X + normal.Z < 0 ? "-" : "") + (normal.X != 0 ? "x" : "z");
            }
            Assert.Equal(pairs, string.Join(",", world.PortalPairVerticies.Select(p => facing(p.Item1) + " " + facing(p.Item2))));
            // Each map must have vertical walls in a plane of constant x and others in a plane of
            // constant z.
            Assert.Contains(world.QuadsVertices, q => q.Item1.Y != q.Item2.Y && q.Item1.X == q.Item3.X);
            Assert.Contains(world.QuadsVertices, q => q.Item1.Y != q.Item2.Y && q.Item1.Z == q.Item3.Z);

            // from either side, half a step before a portal's centre, a step through it ends half a step past its partner's centre
            for (int i = 0; i < world.PortalPairVerticies.Count * 2; i++) {
                QuadVertices portal = world.PortalVertices(i), partner = world.PortalVertices(i ^ 1);
                Assert.Equal(Vector3.Distance(portal.Item1, portal.Item3), Vector3.Distance(partner.Item1, partner.Item3), 4);
                foreach (int side in new[] { -1, 1 }) {
                    Vector3 normal = world.GetNormal(portal) * side;
                    // The camera starts half a step before the portal along the signed normal and
                    // steps one unit that way. It must end 0.5 from the partner's centre in x and
                    // z.
                    Camera camera = Move(new Camera(Centre(portal) - normal * 0.5f, Vector2.Zero, 80), normal.X, normal.Z);
                    Vector3 arrival = Centre(partner);
                    Assert.Equal(0.5f, Vector2.Distance(new Vector2(camera.position.X, camera.position.Z), new Vector2(arrival.X, arrival.Z)), 3);
                }
            }
        }

        [Fact]
        public void Maps_OriginalHasItsCeilingRectangleAndTardisLiftsTheInsideDoorway() {
            Load("Original");
            // Original's ceiling rectangle lies at height 1, is centred at (3, 1, 2.5) and is 4
            // wide in x.
            Assert.Contains(game.world.QuadsVertices, q => q.Item1.Y == 1 && q.Item4.Y == 1 && Centre(q) == new Vector3(3, 1, 2.5f) && Math.Abs(q.Item4.X - q.Item1.X) == 4);
            Load("Tardis");
            // The second portal of Tardis's first pair is centred at height 6.
            Assert.Equal(new Vector3(7.5f, 6, 18), Centre(game.world.PortalPairVerticies[0].Item2));
        }

        [Fact]
        public void TransformCameraThroughPortal_PlacesTheViewAtThePartnerTurned() {
            Load("Test");
            World world = game.world;
            // the east wall of room 1 (x = 4) leads to the north wall of room 2 (z = 1), turning 90 degrees
            QuadVertices east = world.PortalVertices(4), north = world.PortalVertices(5);
            // One unit in front of the east wall at z 2.5 becomes one unit past the north wall at
            // x 7.5, so z is 0, and yaw turns from 90 to 180.
            Camera camera = world.TransformCameraThroughPortal(new Camera(new Vector3(3, 0, 2.5f), new Vector2(90, 0), 80), east, north);
            Assert.Equal(7.5f, camera.position.X, 4);
            Assert.Equal(0, camera.position.Z, 4);
            Assert.Equal(180, camera.yawpitch.X, 3);
        }

        [Fact]
        public void Portals_SlantedOnesFacingTheSameWayNeitherTurnNorLoseTheView() {
            // two doorways facing the same slanted way, whose normals' dot product rounds to just over one
            QuadVertices slanted = World.CreateQuadVertices(Vector3.Zero, Vector3.Up, new Vector3(3, 0, 3)), beyond = World.CreateQuadVertices(new Vector3(10, 0, 0), Vector3.Up, new Vector3(3, 0, 3));
            // The world is replaced by one with no walls and just this pair, so only the portal
            // acts on Move.
            game.world = new World(new List<QuadVertices>(), new List<Tuple<QuadVertices, QuadVertices>> { Tuple.Create(slanted, beyond) });
            Camera camera = game.world.TransformCameraThroughPortal(new Camera(new Vector3(1, 0, -1), new Vector2(45, 0), 80), slanted, beyond);
            Assert.Equal(new Vector3(11, 0, -1), camera.position);
            Assert.Equal(45, camera.yawpitch.X);
            // (1, -1) plus the step (-2, 2) is (-1, 1); passing through the doorway adds the
            // pair's offset of 10 in x, giving (9, 1).
            camera = Move(new Camera(new Vector3(1, 0, -1), new Vector2(45, 0), 80), -2, 2);
            Assert.Equal(9, camera.position.X, 4);
            Assert.Equal(1, camera.position.Z, 4);
            Assert.Equal(45, camera.yawpitch.X);
        }

        [Fact]
        public void GetPressedAndReleased_OnlyOnTheChange() {
            // GetPressed and GetReleased compare against game.oldKeyboard: B is newly down, while
            // A held in both states is neither pressed nor released.
            game.oldKeyboard = new KeyboardState(Keys.A);
            Assert.True(new KeyboardState(Keys.A, Keys.B).GetPressed(Keys.B));
            Assert.False(new KeyboardState(Keys.A).GetPressed(Keys.A));
            Assert.True(new KeyboardState().GetReleased(Keys.A));
            Assert.False(new KeyboardState(Keys.A).GetReleased(Keys.A));
            // The old mouse state has Left pressed, so an empty state reports Left released but
            // not pressed.
            game.oldMouse = new MouseState(0, 0, 0, ButtonState.Pressed, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
            Assert.True(new MouseState().GetReleased(Tools.MouseKeys.Left));
            Assert.False(new MouseState().GetPressed(Tools.MouseKeys.Left));
        }
    }
}
