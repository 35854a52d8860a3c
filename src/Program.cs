/*
 * Creates the game, sets its window title and runs its loop, disposing it when the loop ends.
 */
namespace BugXNA
{
    static class Program
    {
        /// <summary>
        /// ゲームのメイン エントリ ポイントです。
        /// </summary>
        static void Main(string[] args)
        {
            using (Game1 game = new Game1())
            {
                game.Window.Title = "Bug's Bug";
                game.Run();
            }
        }
    }
}
