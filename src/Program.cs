using System;

namespace DimensionalDungeon3D {
    public static class Program {
        public static MainGame MainGame;

        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main() {
            using (MainGame game = new ()) {
                // Set before Run so the game loop can reach the game through Program.MainGame.
                MainGame = game;
                game.Run();
            }
        }
    }
}
