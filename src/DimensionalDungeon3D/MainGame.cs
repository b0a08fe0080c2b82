/*
 * Builds a walkable 3D maze from a PNG map and runs it as a MonoGame game with mouse-look
 * movement, linked portals and a pause menu. Initialize reads the image's pixels and turns black
 * runs into wall, floor and ceiling quads. It pairs green markers into linked portals, hands both
 * lists to World.CreateWorld and places the Camera on the blue pixel. Each Update reads input
 * through GetInput and, when unpaused, resolves the step through the recursive MovePlayer, which
 * slides along walls and carries the camera through portals. Draw either renders the world live or
 * shows a dimmed snapshot with map buttons; a button calls ChangeMap, which reruns Initialize.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DimensionalDungeon3D {
    ///<summary>
    /// This is the main type for your game.
    ///</summary>
    public class MainGame : Game {
        private GraphicsDeviceManager _graphics;
        public World world;
        public Camera camera;
        public Effect effect;

        public SpriteFont font;

        public Viewport windowViewPort;

        public float deltaTime;

        public KeyboardState oldKeyboard;
        public MouseState oldMouse;

        /// <summary>
        /// Walking input set by GetInput: 1, -1 or 0 along the camera's forward and right
        /// directions.
        /// </summary>
        public int forward;
        public int right;

        public RenderTarget2D pausedScreen;
        public Texture2D emptyTexture;


        /// <summary>
        /// Pause state from the previous frame. GetInput leaves it unchanged on the frame Escape
        /// toggles paused, so the two differ on that frame, and ToggleFullScreen forces it true;
        /// Update and GetInput use the difference to detect a pause transition.
        /// </summary>
        public bool oldpaused;
        /// <summary>
        /// Set after the first Initialize so reruns from ChangeMap skip base.Initialize, which
        /// would run LoadContent again.
        /// </summary>
        public bool started;


        public readonly float turnSpeed = 20f, moveSpeed = 5f, fogStart = 10f, fogEnd = 30f;
        public readonly Color backgroundColour = Color.Black;
        public readonly string fontFamily = "Consolas";
        public readonly float acFontSize = 40;

        /// <summary>
        /// Each entry holds the button label, the PNG name loaded from CustomMaps, and the portal
        /// draw depth applied when that map loads.
        /// </summary>
        public readonly List<Tuple<string, string, int>> mapNames = new List<Tuple<string, string, int>>() {
            new Tuple<string, string, int>("Non Euclidean (simplest showcase)", "NonEuclidean", 2),
            new Tuple<string, string, int>("Original", "Original", 1),
            new Tuple<string, string, int>("Tardis (best ...but a bit confusing in 3D)", "Tardis", 3),
            new Tuple<string, string, int>("All Connected", "AllConnected", 3),
            new Tuple<string, string, int>("Test (very confusing)", "Test", 2),
        };
        public string mapName = "NonEuclidean";
        public bool paused = true;
        /// <summary>
        /// When true, Draw renders the world into pausedScreen once and clears the flag; it is set
        /// on start, on a map change and when the game becomes paused.
        /// </summary>
        public bool snapshot = true;
        public bool testPortalVisibility = true;
        /// <summary>
        /// Taken from the loaded map's mapNames entry, then changed by +/-; the minus key never
        /// takes it below 0.
        /// </summary>
        public int maxPortalDepth = 1;

        /// <summary>
        /// Pause-menu buttons: label, rectangle as viewport fractions (x, y, width, height), and
        /// the action run on click.
        /// </summary>
        public List<Tuple<string, Vector4, Action>> Buttons;
        public int draws = 0;
        /// <summary>
        /// Button under the cursor, and the button the left mouse button went down on; a click
        /// fires only when both match at release.
        /// </summary>
        private int? hovered;
        private int? clicked;

        /// <summary>
        /// Unscaled measured string sizes keyed by exact text, filled by GetTextSize and never
        /// cleared.
        /// </summary>
        private readonly Dictionary<string, Vector2> TextSizes = new Dictionary<string, Vector2> { };

        public MainGame() {
            // The same depth-stencil format is requested again for the paused snapshot's render
            // target in Draw.
            _graphics = new GraphicsDeviceManager(this) {
                PreferredDepthStencilFormat = DepthFormat.Depth24Stencil8
            };
            _graphics.SynchronizeWithVerticalRetrace = true;
            Content.RootDirectory = "Content";
            Window.AllowUserResizing = true;
            IsMouseVisible = false;
            // Gives Tools a static reference to this game instance.
            Tools.MainGame = this;
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize() {
            // True for an opaque pixel with zero green and blue whose red equals red, or, when red
            // is 0, whose red is any nonzero value; the red value then identifies a ceiling pair.
            bool isCeilingCorner(System.Drawing.Color colour, byte red) {
                if (colour.A == 255) {
                    if ((red == 0 ? colour.R > 0 : colour.R == red) && colour.G == 0 && colour.B == 0) {
                        return true;
                    }
                }
                return false;
            }
            // True for an opaque pixel with zero red and blue whose green equals green, or any
            // nonzero green when green is 0; the green value identifies a portal pair.
            bool isPortal(System.Drawing.Color colour, byte green) {
                if (colour.A == 255 && colour.R == 0) {
                    if ((green == 0 ? colour.G > 0 : colour.G == green) && colour.B == 0) {
                        return true;
                    }
                }
                return false;
            }
            // Culling is off, so every quad is visible from both sides.
            GraphicsDevice.RasterizerState = new RasterizerState() { CullMode = CullMode.None };
            GraphicsDevice.DepthStencilState = new DepthStencilState() { };
            // First throws if mapName has no entry in mapNames.
            maxPortalDepth = mapNames.First(x => x.Item2 == mapName).Item3;
            Buttons = new List<Tuple<string, Vector4, Action>>();
            // Buttons fill 0.2 to 0.9 of the screen height: with five maps each slot is 0.14 high
            // and each button 0.126, so button 1 starts at 0.34.
            float buttonsTop = 0.2f, buttonSpacing = (0.9f - buttonsTop) / mapNames.Count;
            Vector3 startpos = -Vector3.One;

            List<Tuple<Vector3, Vector3, Vector2>> Quads;
            void addWall(int start, int end, int level, bool x) =>
                Quads.Add(CreateWallQuad(start, end, level, x, x ? Vector3.UnitZ : Vector3.UnitX));

            for (int i = 0; i < mapNames.Count; i++) {
                Tuple<string, string, int> mapInfo = mapNames[i];
                // mapInfo is declared inside the loop, so each lambda captures its own entry
                // rather than the last one.
                Buttons.Add(new Tuple<string, Vector4, Action>(
                    mapInfo.Item1,
                    new Vector4(0.25f, buttonsTop + buttonSpacing * i, 0.5f, buttonSpacing * 0.9f),
                    () => { ChangeMap(mapInfo.Item2); }));
            }
            startpos = Vector3.Zero;
            // Quad tuples are centre, facing direction (zero for floor and ceiling pieces) and
            // half-extents; addWall and the ceiling scans append here.
            Quads = new List<Tuple<Vector3, Vector3, Vector2>> { };
            List<Tuple<Tuple<Vector3, Vector3, Vector2>, Tuple<Vector3, Vector3, Vector2>>> links = new List<Tuple<Tuple<Vector3, Vector3, Vector2>, Tuple<Vector3, Vector3, Vector2>>>();
            // Indexed [x, y]; the scans below read the image on a doubled grid where the parity of
            // each index decides what kind of piece a pixel describes.
            System.Drawing.Color[,] pixels;
            using (Stream stream = Tools.LoadFile("CustomMaps/" + mapName + ".png")) {
                System.Drawing.Bitmap map = new System.Drawing.Bitmap(stream);
                pixels = new System.Drawing.Color[map.Width, map.Height];
                for (int y = 0; y < pixels.GetLength(1); y++) {
                    for (int x = 0; x < pixels.GetLength(0); x++) {
                        pixels[x, y] = map.GetPixel(x, y);
                    }
                }
            }
            // 1 when half the width or height is odd; used only to compute the closing index for a
            // run that reaches the right or bottom edge.
            int ox = pixels.GetLength(0) / 2 % 2, oy = pixels.GetLength(1) / 2 % 2;
            // Horizontal walls: in each even pixel row, a run of black pixels in odd columns
            // becomes one wall along X at z = y. Odd columns 5, 7 and 9 black (x = 2..4) then a
            // non-black one give addWall(2, 4, y, true), a wall centred at 3.5 spanning 2 to 5.
            for (int y = 0; y * 2 < pixels.GetLength(1); y++) {
                int? lastBlackStretchStart = null;
                for (int x = 0; x * 2 + 1 < pixels.GetLength(0); x++) {
                    if (pixels[x * 2 + 1, y * 2].ToArgb() == System.Drawing.Color.Black.ToArgb()) {
                        if (lastBlackStretchStart is null) lastBlackStretchStart = x;
                    } else {
                        if (lastBlackStretchStart != null)
                            addWall(lastBlackStretchStart.Value, x - 1, y, true);
                        lastBlackStretchStart = null;
                    }
                }
                // A run still open at the row's end is closed at the last column index; for a
                // width of 21 pixels ox is 0 and that index is 9, the last x the inner loop
                // visits.
                if (lastBlackStretchStart != null)
                    addWall(lastBlackStretchStart.Value, (pixels.GetLength(0) - ox) / 2 - 1, y, true);
            }
            // Vertical walls mirror the pass above: odd rows of each even column become walls
            // along Z at x = column index, facing UnitX.
            for (int x = 0; x * 2 < pixels.GetLength(0); x++) {
                int? lastBlackStretchStart = null;
                for (int y = 0; y * 2 + 1 < pixels.GetLength(1); y++) {
                    if (pixels[x * 2, y * 2 + 1].ToArgb() == System.Drawing.Color.Black.ToArgb()) {
                        if (lastBlackStretchStart is null) lastBlackStretchStart = y;
                    } else {
                        if (lastBlackStretchStart != null)
                            addWall(lastBlackStretchStart.Value, y - 1, x, false);
                        lastBlackStretchStart = null;
                    }
                }
                if (lastBlackStretchStart != null)
                    addWall(lastBlackStretchStart.Value, (pixels.GetLength(1) - oy) / 2 - 1, x, false);
            }

            // Floor centre and half-extent are equal, so the one floor quad at height -1 spans 0
            // to half the pixel count on each axis; a width of 40 gives centre 10 and half-width
            // 10.
            Vector2 mapCentre = new Vector2(pixels.GetLength(0) / 2 / 2f, pixels.GetLength(1) / 2 / 2f); // also half the map's size
            Quads.Add(new Tuple<Vector3, Vector3, Vector2>(new Vector3(mapCentre.X, -1, mapCentre.Y), Vector3.Zero, mapCentre));
            Dictionary<byte, Vector2> ceilingCornerData = new Dictionary<byte, Vector2> { };
            // Ceiling pieces at height 1 come from odd-odd pixels: each black run in a row becomes
            // a strip one unit deep at z = y + 0.5, from the run's start to the first non-black x.
            for (int y = 0; y * 2 + 1 < pixels.GetLength(1); y++) {
                int? lastBlackStretchStart = null;
                for (int x = 0; x * 2 + 1 < pixels.GetLength(0); x++) {
                    if (pixels[x * 2 + 1, y * 2 + 1].ToArgb() == System.Drawing.Color.Black.ToArgb()) {
                        if (lastBlackStretchStart is null) lastBlackStretchStart = x;
                    } else {
                        // A run starting at 3 and broken at x = 7 gives a strip centred at 5 with
                        // half-width 2, covering 3 to 7.
                        if (lastBlackStretchStart != null)
                            Quads.Add(new Tuple<Vector3, Vector3, Vector2>(new Vector3((lastBlackStretchStart.Value + x) / 2f, 1, y + 0.5f), Vector3.Zero, new Vector2((x - lastBlackStretchStart.Value) / 2f, 0.5f)));
                        lastBlackStretchStart = null;
                        // A red marker opens a ceiling rectangle; the next marker with the same
                        // red closes it and the entry is removed, so a third starts a new pair.
                        // Both corner cells are included: (2, 3) and (5, 6) give centre (4, 5) and
                        // half-size (2, 2). The size is positive only when the closing marker lies
                        // at or right of and below the opening one.
                        if (isCeilingCorner(pixels[x * 2 + 1, y * 2 + 1], 0)) {
                            byte ceilingRef = pixels[x * 2 + 1, y * 2 + 1].R;
                            if (ceilingCornerData.ContainsKey(ceilingRef)) {
                                Vector3 pos = new Vector3((x + ceilingCornerData[ceilingRef].X + 1) / 2f, 1, (y + ceilingCornerData[ceilingRef].Y + 1) / 2f);
                                Vector2 size = new Vector2((x - ceilingCornerData[ceilingRef].X + 1) / 2f, (y - ceilingCornerData[ceilingRef].Y + 1) / 2f);
                                Quads.Add(new Tuple<Vector3, Vector3, Vector2>(pos, Vector3.Zero, size));
                                ceilingCornerData.Remove(ceilingRef);
                            } else {
                                ceilingCornerData.Add(ceilingRef, new Vector2(x, y));
                            }
                        }
                    }
                }
                // A run reaching the row's end is closed at half the pixel width.
                if (lastBlackStretchStart != null)
                    Quads.Add(new Tuple<Vector3, Vector3, Vector2>(new Vector3((lastBlackStretchStart.Value + pixels.GetLength(0) / 2) / 2f, 1, y + 0.5f), Vector3.Zero, new Vector2((pixels.GetLength(0) / 2 - lastBlackStretchStart.Value) / 2f, 0.5f)));
            }
            // The break only leaves the current row, so the start is the leftmost blue cell of the
            // last row that has one; with no blue pixel the camera starts at the origin.
            for (int y = 0; y * 2 < pixels.GetLength(1); y++) {
                for (int x = 0; x * 2 < pixels.GetLength(0); x++) {
                    if (pixels[x * 2, y * 2].ToArgb() == System.Drawing.Color.Blue.ToArgb()) {
                        startpos = new Vector3(x + 0.5f, 0, y + 0.5f);
                        break;
                    }
                }
            }
            // Holds the first portal quad seen for each green value until its partner appears; a
            // value seen only once is never linked.
            Dictionary<byte, Tuple<Vector3, Vector3, Vector2>> portalLinks = new Dictionary<byte, Tuple<Vector3, Vector3, Vector2>> { };
            // Vertical portals: scanning each even column, a green even-even pixel combines with
            // same-green marker pixels in the odd rows next to it, and the run of markers sets the
            // portal's extent.
            for (int x = 0; x * 2 < pixels.GetLength(0); x++) {
                for (int y = 0; y * 2 < pixels.GetLength(1); y++) {
                    if (isPortal(pixels[x * 2, y * 2], 0)) {
                        byte portalRef = pixels[x * 2, y * 2].G;
                        int? start = null;
                        // The side the marker is on picks the facing: a marker above (start = y -
                        // 1) faces -UnitX, one below faces UnitX.
                        if (y > 0 && isPortal(pixels[x * 2, y * 2 - 1], portalRef)) {
                            start = y - 1;
                        } else if (y * 2 + 1 < pixels.GetLength(1) && isPortal(pixels[x * 2, y * 2 + 1], portalRef)) {
                            start = y;
                        }
                        if (start != null) {
                            int end = start.Value + 1;
                            // Grows while the odd-row pixel past the current end has the same
                            // green; markers at rows y*2+1 and y*2+3 from start y stop end at y +
                            // 2, so the quad spans y to y + 2.
                            while (end * 2 + 1 < pixels.GetLength(1) && isPortal(pixels[x * 2, end * 2 + 1], portalRef)) {
                                end++;
                            }
                            var quadData = CreateWallQuad(start.Value, end - 1, x, false, start.Value == y - 1 ? -Vector3.UnitX : Vector3.UnitX);
                            if (portalLinks.ContainsKey(portalRef)) {
                                // This pass stores the new quad first and the horizontal pass
                                // stores the older one first; both share portalLinks, so one green
                                // value can pair a vertical portal with a horizontal one.
                                links.Add(new Tuple<Tuple<Vector3, Vector3, Vector2>, Tuple<Vector3, Vector3, Vector2>>(quadData, portalLinks[portalRef]));
                                portalLinks.Remove(portalRef);
                            } else {
                                portalLinks.Add(portalRef, quadData);
                            }
                            // Jumps past the rows this portal covered; the loop increment then
                            // moves one further.
                            y = end;
                        }
                    }
                }
            }
            // Horizontal portals: the same scan along each even row with markers in odd columns; a
            // marker on the left faces UnitZ, one on the right faces -UnitZ.
            for (int y = 0; y * 2 < pixels.GetLength(1); y++) {
                for (int x = 0; x * 2 < pixels.GetLength(0); x++) {
                    if (isPortal(pixels[x * 2, y * 2], 0)) {
                        byte portalRef = pixels[x * 2, y * 2].G;
                        int? start = null;
                        if (x * 2 >= 2 && isPortal(pixels[x * 2 - 1, y * 2], portalRef)) {
                            start = x - 1;
                        } else if (x * 2 + 1 < pixels.GetLength(0) && isPortal(pixels[x * 2 + 1, y * 2], portalRef)) {
                            start = x;
                        }
                        if (start != null) {
                            int end = start.Value + 1;
                            while (end * 2 + 1 < pixels.GetLength(0) && isPortal(pixels[end * 2 + 1, y * 2], portalRef)) {
                                end++;
                            }
                            var quadData = CreateWallQuad(start.Value, end - 1, y, true, start.Value == x - 1 ? Vector3.UnitZ : -Vector3.UnitZ);
                            if (portalLinks.ContainsKey(portalRef)) {
                                // On the Tardis map only, the partner portal found at that fixed
                                // offset from the image's right and bottom edges is moved by fixed
                                // amounts before it is linked.
                                if (mapName == "Tardis" && x * 2 == pixels.GetLength(0) - 5 && y * 2 == pixels.GetLength(1) - 7) {
                                    quadData = new Tuple<Vector3, Vector3, Vector2>(new Vector3(quadData.Item1.X - 15, 6, quadData.Item1.Z + 5), quadData.Item2, quadData.Item3);
                                }
                                links.Add(new Tuple<Tuple<Vector3, Vector3, Vector2>, Tuple<Vector3, Vector3, Vector2>>(portalLinks[portalRef], quadData));
                                portalLinks.Remove(portalRef);
                            } else {
                                portalLinks.Add(portalRef, quadData);
                            }
                            x = end;
                        }
                    }
                }
            }

            // MovePlayer treats indices in world.AllVertices below QuadsVertices.Count as walls
            // and the rest as portals, each paired with its neighbouring even/odd index.
            world = World.CreateWorld(Quads, links);
            camera = new Camera(startpos, new Vector2(0, 0), 80);
            // Reruns from ChangeMap rebuild only the world, camera and buttons.
            if (!started) {
                base.Initialize();
            }
            started = true;
        }

        /// <summary>
        /// Returns centre, facing and half-extents for a wall over grid indices start to end
        /// inclusive at the given level; x picks a run along X or along Z. start 2 and end 4 give
        /// centre 3.5 and half-length 1.5, spanning 2 to 5, with half-height 1.
        /// </summary>
        internal static Tuple<Vector3, Vector3, Vector2> CreateWallQuad(int start, int end, int level, bool x, Vector3 dir) {
            float center = (start + end + 1) / 2f;
            return new Tuple<Vector3, Vector3, Vector2>(new Vector3(x ? center : level, 0, x ? level : center), dir, new Vector2((end - start + 1) / 2f, 1f));
        }
        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent() {
            // Runs once, through base.Initialize on the first Initialize.
            effect = Content.Load<Effect>("effect");
            font = Content.Load<SpriteFont>("Font");

            // Fog range and background colour are set on the shader once, here.
            effect.Parameters["fogStart"].SetValue(fogStart);
            effect.Parameters["fogEnd"].SetValue(fogEnd);
            effect.Parameters["bgColour"].SetValue(backgroundColour.ToVector4());

            // A 1x1 white texture that DrawScreenRelativeRect stretches and tints into solid
            // rectangles.
            emptyTexture = new Texture2D(GraphicsDevice, 1, 1);
            emptyTexture.SetData(new[] { Color.White });
        }

        /// <summary>
        /// Initialize rebuilds the world, camera, buttons and portal depth for the new map;
        /// snapshot makes the pause screen show that map.
        /// </summary>
        private void ChangeMap(string newMapName) {
            mapName = newMapName;
            snapshot = true;
            Initialize();
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime) {
            deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
            GetInput();
            if (!paused) {
                if (forward != 0 || right != 0) {
                    Vector3 dir = Vector3.Zero;
                    if (forward != 0) dir += forward * camera.WalkForwardDirection;
                    if (right != 0) dir += right * camera.WalkRightDirection;
                    // Normalising keeps a diagonal walk as fast as a straight one.
                    dir.Normalize();
                    // Movement is in the XZ plane: at 60 frames per second a full step is 5 / 60,
                    // about 0.083 units.
                    Vector2 move = new Vector2(dir.X, dir.Z) * deltaTime * moveSpeed;
                    camera = MovePlayer(camera, move);
                }
            } else {
                // Only on the frame the game becomes paused, so the snapshot is taken once per
                // pause.
                if (!oldpaused) {
                    snapshot = true;
                }
            }
        }
        /// <summary> Where the magic happens :)
        ///     
        /// <see href="https://stackoverflow.com/a/3602704">Collision detection from here.</see>
        /// </summary>
        private Camera MovePlayer(Camera camera, Vector2 moveDelta, QuadVertices[] allQuads = null, int? alreadyCollided = null, int throughPortal = 0, int depth = 0) {
            // Built once per step and passed down the recursion.
            if (allQuads is null) allQuads = world.AllVertices.ToArray();
            Vector2 pos = new Vector2(camera.position.X, camera.position.Z);
            Dictionary<int, Vector2> collisions = new Dictionary<int, Vector2> { };
            for (int i = 0; i < allQuads.Length; i++) { // collision
                // Skips the wall just slid along and the portal just exited, so the next pass
                // doesn't hit that same surface again.
                if (alreadyCollided != null && alreadyCollided == i) continue;
                if (throughPortal > 0 && throughPortal == i) continue;
                QuadVertices quad = allQuads[i];
                if (quad.Item1.Y == quad.Item2.Y) continue; // if its the same y position its a ceiling or floor, and floors + ceilings arent currently supported
                Vector2 quadStart = new Vector2(quad.Item1.X, quad.Item1.Z), quadSide = new Vector2(quad.Item3.X, quad.Item3.Z);
                quadSide -= quadStart;
                Vector2? place;
                // Walls use a collision test with a 0.1 margin along their normal; portals use a
                // plain intersection. The code below uses the result's X as the fraction of the
                // move reached and Y as the fraction along the quad's side.
                if (i < world.QuadsVertices.Count) {
                    place = Tools.WallCollide(pos, moveDelta, quadStart, quadSide, new Vector2(world.GetNormal(quad).X, world.GetNormal(quad).Z), 0.1f);
                } else {
                    place = Tools.DetermineLineIntersection(pos, moveDelta, quadStart, quadSide);
                }
                if (place != null) {
                    collisions.Add(i, place.Value);
                }
            }
            // Recursion resolves at most two hits; on the third call any hits are ignored and the
            // rest of the move is applied as is.
            if (collisions.Count > 0 && depth < 2) { // if collisions were detected, we move the player to the first wall collision we found (player wont be able to move)
                // Chooses the hit with the smallest move fraction, the first surface along the
                // path.
                KeyValuePair<int, Vector2> firstCollision = collisions.Aggregate((min, col) => col.Value.X < min.Value.X ? col : min);
                if (firstCollision.Key < world.QuadsVertices.Count) {
                    Vector2 normal = Tools.ToVector2(world.GetNormal(firstCollision.Key));
                    // Sign of the move along the normal, which decides which way the 0.1 margin is
                    // added.
                    int normalDirection = System.Math.Sign(Vector2.Dot(moveDelta, normal));
                    Vector2 destination = pos + moveDelta;

                    float distanceToPlane = Tools.PlanePointDistance(pos + moveDelta, Tools.ToVector2(world.QuadsVertices[firstCollision.Key].Item1), normal);
                    // The destination moves only along the normal, by the plane distance plus the
                    // margin, so the part of the step along the wall is kept and the player
                    // slides.
                    destination -= normal * (distanceToPlane + normalDirection * 0.1f); //going 0.1f past the point of collision is basically unnoticeable on anything beyond holding your face to the wall, also works with negative numbers
                    moveDelta = destination - Tools.ToVector2(camera.position);

                    alreadyCollided = firstCollision.Key;
                } else {
                    int portalIndex = firstCollision.Key - world.QuadsVertices.Count;
                    // Portals are paired by adjacent index: 4 pairs with 5 and 5 with 4.
                    int linkedIndex = portalIndex + (portalIndex % 2 == 0 ? 1 : -1);
                    QuadVertices quad = world.PortalVertices(linkedIndex);

                    // The exit point lies on the partner at the same fraction along its side as
                    // the entry point.
                    Vector3 targetPos = quad.Item1 + firstCollision.Value.Y * (quad.Item3 - quad.Item1);
                    Vector3 portalNormal = world.GetNormal(firstCollision.Key), targetNormal = world.GetNormal(linkedIndex + world.QuadsVertices.Count);
                    //always go with normal crossing, as if its not 0, the result is consistent with the other, and if its zero, anti normal rotations wont work

                    int normalCross = MathF.Sign(Vector3.Cross(targetNormal, portalNormal).Y);
                    // Turn between the two normals, signed by the Y of their cross product;
                    // opposite normals give a zero cross product and a half turn. Target (0, 0,
                    // -1) and portal (1, 0, 0) give cross Y of -1 and a turn of -90 degrees.
                    float targetrot = MathF.Acos(Math.Clamp(Vector3.Dot(targetNormal, portalNormal), -1, 1)) * (normalCross == 0 ? 1 : normalCross);
                    
                    // Height resets to 0 and the yaw gains the turn; pitch and field of view carry
                    // over.
                    camera = new Camera(new Vector3(targetPos.X, 0, targetPos.Z), camera.yawpitch + new Vector2(MathHelper.ToDegrees(targetrot), 0), camera.fov);

                    // Only the part of the step left after the portal, scaled by 1 - X, continues,
                    // rotated by the same turn.
                    moveDelta = Vector2.Transform(moveDelta * (1 - firstCollision.Value.X), Matrix.CreateRotationZ(targetrot));

                    // The exit portal is skipped on the next pass so the player isn't sent
                    // straight back.
                    throughPortal = linkedIndex + world.QuadsVertices.Count;
                }
                camera = MovePlayer(camera, moveDelta, allQuads, alreadyCollided, throughPortal, depth + 1);
            } else {
                // Reached with no hits or at the depth cap: the whole remaining step is applied
                // and height stays 0.
                Vector2 finalPos = pos + moveDelta;
                camera.position = new Vector3(finalPos.X, 0, finalPos.Y);
            }
            return camera;
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime) {
            // Reset before world.Draw so the counter printed afterwards covers this frame only.
            draws = 0;
            // A new SpriteBatch each frame, disposed when Draw returns.
            using var spriteBatch = new SpriteBatch(GraphicsDevice);
            if (!paused) {
                GraphicsDevice.Clear(backgroundColour);

                world.Draw(GraphicsDevice, effect, camera);

                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, GraphicsDevice.DepthStencilState, GraphicsDevice.RasterizerState, null, null);
                DrawScaledText(spriteBatch, "quads drawn : {0}", new Vector2(0, 0), Color.White, 20, draws);
            } else {
                // The world is rendered once into a viewport-sized target and reused on later
                // paused frames instead of redrawing the maze.
                if (snapshot) {
                    snapshot = false;
                    pausedScreen?.Dispose();
                    pausedScreen = new RenderTarget2D(GraphicsDevice, GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
                    GraphicsDevice.SetRenderTarget(pausedScreen);
                    GraphicsDevice.Clear(backgroundColour);
                    world.Draw(GraphicsDevice, effect, camera);
                    GraphicsDevice.SetRenderTarget(null);
                }
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, GraphicsDevice.DepthStencilState, GraphicsDevice.RasterizerState, null, null);
                // Drawn at half brightness behind the menu.
                spriteBatch.Draw(pausedScreen, new Rectangle(0, 0, GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height), new Color(Vector3.One * 0.5f));
                DrawScreenRelativeText(spriteBatch, "PAUSED", new Vector2(0.5f, 0.05f), Color.White, new Vector2(1f, 0.1f), maxPortalDepth);
                DrawScreenRelativeText(spriteBatch, "Press +/- to change the draw depth\nCurrent draw depth: {0}", new Vector2(0.5f, 0.15f), Color.White, new Vector2(1f, 0.1f), maxPortalDepth);


                for (int i = 0; i < Buttons.Count; i++) {
                    Tuple<string, Vector4, Action> button = Buttons[i];
                    float alpha = 1;
                    // A pressed button is drawn at half brightness, a hovered one at three
                    // quarters, and one both pressed and hovered at 0.375.
                    if (clicked != null && clicked.Value == i) alpha *= 0.5f;
                    if (hovered != null && hovered.Value == i) alpha *= 0.75f;
                    DrawScreenRelativeRect(spriteBatch, button.Item2, new Color(Color.Gray * alpha, 0.9f));
                    DrawScreenRelativeText(spriteBatch, button.Item1, new Vector2(button.Item2.X + button.Item2.Z / 2, button.Item2.Y + button.Item2.W / 2), new Color(Color.White * alpha, 1f), new Vector2(button.Item2.Z, button.Item2.W) * 0.9f, maxPortalDepth);
                }
            }
            spriteBatch.End();
        }

        //text rendering helpers
        //DO NOT CALL manually, this is the raw call with no prebaked values and requires them as params
        public void DrawText(SpriteBatch spriteBatch, string text, Vector2 position, Color colour, float rawScale, params object[] args) {
            // Formats only when arguments are given, so text with braces and no arguments is drawn
            // unchanged.
            string str = args == null || args.Length == 0 ? text : string.Format(text, args);
            spriteBatch.DrawString(font, str, position, colour, 0, Vector2.Zero, rawScale, SpriteEffects.None, 0);
        }
        public void DrawScaledText(SpriteBatch spriteBatch, string text, Vector2 position, Color colour, float scale, params object[] args) {//scale is in pixels
            // scale is a pixel size divided by acFontSize: 20 gives a raw scale of 0.5.
            DrawText(spriteBatch, text, position, colour, scale / acFontSize, args);
        }
        public void DrawCentredText(SpriteBatch spriteBatch, string text, Vector2 position, Color colour, float scale, params object[] args) {
            // Shifts by half the scaled size so position becomes the text's centre.
            DrawScaledText(spriteBatch, text, position - GetTextSize(text, scale) / 2, colour, scale, args);
        }
        public void DrawCentredTextWithinSize(SpriteBatch spriteBatch, string text, Vector2 position, Color colour, Vector2 size, params object[] args) {
            // Measures the text before formatting, so the fit uses the format string rather than
            // the final text.
            Vector2 actualTextSize = GetTextSize(text);
            Vector2 r = size / actualTextSize;
            // Largest scale that fits both dimensions: text 200x40 in a 400x100 box gives ratios 2
            // and 2.5, so the scale is 2.
            float scale = Math.Min(r.X, r.Y);
            DrawText(spriteBatch, text, position - (actualTextSize * scale / 2), colour, scale, args);
        }
        public void DrawScreenRelativeText(SpriteBatch spriteBatch, string text, Vector2 position, Color colour, Vector2 size, params object[] args) {
            // position and size are fractions of the viewport, converted to pixels here.
            DrawCentredTextWithinSize(spriteBatch, text, position * GraphicsDevice.Viewport.Bounds.Size.ToVector2(), colour, size * GraphicsDevice.Viewport.Bounds.Size.ToVector2(), args);
        }
        public Vector2 GetTextSize(string text) {
            // Each distinct string is measured once, then read from the cache.
            if (!TextSizes.ContainsKey(text)) { TextSizes.Add(text, font.MeasureString(text)); }
            return TextSizes[text];
        }
        public Vector2 GetTextSize(string text, float scale) {
            // Same pixel scaling as DrawScaledText.
            return GetTextSize(text) * scale / acFontSize;
        }

        public void DrawScreenRelativeRect(SpriteBatch spriteBatch, Vector4 rectangle, Color colour) {
            spriteBatch.Draw(emptyTexture, RelativeScreenRectToPixelRect(rectangle), colour);
        }

        /// <summary>
        /// Converts (x, y, width, height) fractions to pixels, ending one pixel short: on a
        /// 1000x800 viewport the first map button (0.25, 0.2, 0.5, 0.126) becomes position (250,
        /// 160), size (499, 99).
        /// </summary>
        public Rectangle RelativeScreenRectToPixelRect(Vector4 rectangle) {
            Point size = GraphicsDevice.Viewport.Bounds.Size;
            Point position = new Point((int)(rectangle.X * size.X), (int)(rectangle.Y * size.Y));
            Point end = new Point((int)((rectangle.X + rectangle.Z) * size.X) - 1, (int)((rectangle.Y + rectangle.W) * size.Y) - 1);
            return new Rectangle(position, end - position);
        }

        public void ToggleFullScreen() {
            // Leaving full screen restores the size saved on entry; entering saves the window's
            // viewport, sizes the back buffer to the display, applies, then switches.
            if (_graphics.IsFullScreen) {
                _graphics.ToggleFullScreen();
                _graphics.PreferredBackBufferWidth = windowViewPort.Width;
                _graphics.PreferredBackBufferHeight = windowViewPort.Height;
                _graphics.ApplyChanges();
            } else {
                windowViewPort = GraphicsDevice.Viewport;
                _graphics.PreferredBackBufferWidth = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width;
                _graphics.PreferredBackBufferHeight = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height;
                _graphics.ApplyChanges();
                _graphics.ToggleFullScreen();
            }
            // Marks the frame as a pause transition so GetInput skips this frame's mouse-look
            // while the window changes size.
            oldpaused = true;
        }
        //input handling
        public void GetInput() {
            KeyboardState keyboard = Keyboard.GetState();
            MouseState mouse = Mouse.GetState();

            // On the frame Escape toggles paused, oldpaused keeps last frame's value; otherwise it
            // follows paused.
            if (Tools.GetPressed(keyboard, Keys.Escape)) paused = !paused;
            else oldpaused = paused;
            if (Tools.GetPressed(keyboard, Keys.F)) ToggleFullScreen();

            // Holding both keys of a pair, or neither, cancels that axis.
            if (keyboard.IsKeyDown(Keys.W) ^ keyboard.IsKeyDown(Keys.S)) {
                forward = keyboard.IsKeyDown(Keys.W) ? 1 : -1;
            } else {
                forward = 0;
            }
            if (keyboard.IsKeyDown(Keys.D) ^ keyboard.IsKeyDown(Keys.A)) {
                right = keyboard.IsKeyDown(Keys.D) ? 1 : -1;
            } else {
                right = 0;
            }
            if (Tools.GetPressed(keyboard, Keys.OemPlus)) {
                maxPortalDepth++;
            }
            // No upper bound on the increase; the decrease stops at 0.
            if (Tools.GetPressed(keyboard, Keys.OemMinus) && maxPortalDepth > 0) {
                maxPortalDepth--;
            }

            IsMouseVisible = paused;
            if (paused) {
                hovered = CheckOnButton(mouse.Position);
                // The pressed button is recorded on mouse down; on release the action runs only if
                // the cursor is still over that button, and the press is then cleared.
                if (Tools.GetPressed(mouse, Tools.MouseKeys.Left)) {
                    clicked = hovered;
                } else if (Tools.GetReleased(mouse, Tools.MouseKeys.Left)) {
                    if (hovered != null && hovered == clicked) {
                        Buttons[hovered.Value].Item3.Invoke();
                    }
                    clicked = null;
                }
            } else {
                // The cursor is re-centred every unpaused frame, so the state read above gives
                // this frame's offset from the centre.
                Mouse.SetPosition(GraphicsDevice.Viewport.Width / 2, GraphicsDevice.Viewport.Height / 2);
                // Skipped on the frame the game unpauses, when the cursor is still where it was
                // left in the menu.
                if (!oldpaused) {
                    Vector2 mousePosition = mouse.Position.ToVector2() - Vector2.Floor(GraphicsDevice.Viewport.Bounds.Size.ToVector2() / 2);
                    // A cursor 5 pixels right of centre at 1/60 s per frame turns yaw by 5 × 1/60
                    // × 20, about 1.7 degrees.
                    camera.yawpitch += mousePosition * deltaTime * turnSpeed;
                    camera.yawpitch.Y = Math.Clamp(camera.yawpitch.Y, -90f, 90f);
                    // Wraps yaw into 0 to 360, negatives included: -10 becomes 350.
                    camera.yawpitch.X = (camera.yawpitch.X % 360 + 360) % 360;
                }
            }

            oldKeyboard = keyboard;
            oldMouse = mouse;
        }
        /// <summary>
        /// Returns the first button whose pixel rectangle contains the point, or null.
        /// </summary>
        public int? CheckOnButton(Point position) {
            for (int i = 0; i < Buttons.Count; i++) {
                Tuple<string, Vector4, Action> button = Buttons[i];
                if (RelativeScreenRectToPixelRect(button.Item2).Contains(position)) return i;
            }
            return null;
        }
    }
}
