/*
 * Plays the built game the way a person would, checking screens by sampling pixels and counting
 * changed pixels between shots. xUnit builds one Display for the class and hands it to the
 * constructor, so all these tests share one Xvfb, while each test starts its own GameSession
 * through Start and disposes it at the end, which kills the game. Every test first waits for the
 * title screen, then clicks, drags or presses Escape and compares shots.
 */
using System.Threading;
using Microsoft.Xna.Framework;
using Xunit;

namespace BugXNA.Tests
{
    // 遊ぶ人と同じく、ビルドしたゲームを Xvfb 上で起動し、マウスとキーで操作して画面を読む
    public class GameTests : IClassFixture<Display>
    {
        // タイトルの虫 (Meshes[1]..[5]) の画面上の位置: 中央の縦一列
        const int TitleX = 640;
        /// <summary>
        /// Five points 87 pixels apart down the x = 640 column, one per title bug.
        /// </summary>
        static readonly int[] BugY = { 186, 273, 360, 447, 534 };
        static readonly Rectangle Left = new Rectangle(0, 0, 640, 720);
        static readonly Rectangle Right = new Rectangle(640, 0, 640, 720);
        /// <summary>
        /// x 540..739 and y 130..589, a box around the bug column so that changes outside it are
        /// not counted.
        /// </summary>
        static readonly Rectangle Column = new Rectangle(540, 130, 200, 460);

        readonly Display display;

        public GameTests(Display display)
        {
            this.display = display;
        }

        GameSession Start()
        {
            var game = new GameSession(display);
            // Fails the test at once if the title never appears, instead of clicking into an empty
            // screen.
            Assert.True(game.WaitForTitle(), "the window \"Bug's Bug\" never showed the title");
            return game;
        }

        /// <summary>
        /// The dominant channel must beat each other channel by more than 80.
        /// </summary>
        static bool IsRed(Color c) => c.R - c.G > 80 && c.R - c.B > 80;
        static bool IsCyan(Color c) => c.G - c.R > 80 && c.B - c.R > 80;

        [Fact]
        public void StartShowsTitleScreen()
        {
            using (var game = Start())
            {
                Shot s = game.Shoot();
                Assert.True(GameSession.IsTitleScreen(s));
                Assert.True(IsRed(s.At(TitleX, BugY[0])));
                Assert.True(IsCyan(s.At(TitleX, BugY[4])));
            }
        }

        [Fact]
        public void TitleTurnsOnlyWithMouseOffCentre()
        {
            using (var game = Start())
            {
                // At x = 600 the column must stay unchanged over 500 ms; at x = 100 more than 500
                // pixels must change.
                game.MoveTo(600, 650);
                Thread.Sleep(300);
                Shot a = game.Shoot();
                Thread.Sleep(500);
                Shot b = game.Shoot();
                Assert.Equal(0, a.Differences(b, Column));

                game.MoveTo(100, 650);
                Thread.Sleep(500);
                Assert.True(game.Shoot().Differences(b, Column) > 500);
            }
        }

        [Fact]
        public void TitleClickOpensStageOfThatBug()
        {
            using (var game = Start())
            {
                // The top point and a click left of the column are both expected to leave the
                // title in place.
                game.Click(TitleX, 45);
                game.Click(200, 360);
                Assert.True(GameSession.IsTitleScreen(game.Shoot()));

                game.Click(TitleX, BugY[0]);
                Shot snail = game.Shoot();
                Assert.True(GameSession.IsStage(snail));
                // Each bug's stage is identified by the colour at the centre of the left half, red
                // for the first and cyan for the last.
                Assert.True(IsRed(snail.At(320, 360)));

                game.Escape();
                game.Click(TitleX, BugY[4]);
                Shot ladybug = game.Shoot();
                Assert.True(GameSession.IsStage(ladybug));
                Assert.True(IsCyan(ladybug.At(320, 360)));
            }
        }

        [Fact]
        public void RightDragTurnsBothHalves()
        {
            using (var game = Start())
            {
                game.Click(TitleX, BugY[1]);
                Shot a = game.Shoot();
                // Button 3 is the right mouse button in X; both halves of the screen must change
                // by more than 500 pixels.
                game.Drag(300, 400, 650, 3);
                Shot b = game.Shoot();
                Assert.True(b.Differences(a, Left) > 500);
                Assert.True(b.Differences(a, Right) > 500);
            }
        }

        [Fact]
        public void AnswerClickTurnsTheOtherHalf()
        {
            using (var game = Start())
            {
                // 蝸牛: 左右のカメラは同じ点を見ていて、右は 180 度回っている
                game.Click(TitleX, BugY[0]);
                Shot a = game.Shoot();

                // はずれ (BUZZER): 何も回らず、ゲームは続く
                game.Click(40, 40);
                Thread.Sleep(500);
                // The whole screen must be identical half a second after the miss.
                Assert.Equal(0, game.Shoot().Differences(a, new Rectangle(0, 0, 1280, 720)));
                Assert.False(game.HasExited);

                // 左の正解 (AnswerLR = 1): 右が 360 度まで回り、左と同じ向きになる
                game.Click(320, 360);
                Thread.Sleep(2500);
                Shot b = game.Shoot();
                Assert.Equal(0, b.Differences(a, Left));
                Assert.True(b.Differences(a, Right) > 500);
                // With dx = -640 the right half of b is compared with the left half of a, so the
                // right view must now look exactly like the left one did.
                Assert.Equal(0, b.Differences(a, Right, -640));

                // 同じ虫をもう一度 (Init): 右の正解 (AnswerLR = 2) で左が 180 度回る
                game.Escape();
                game.Click(TitleX, BugY[0]);
                Shot c = game.Shoot();
                game.Click(960, 360);
                Thread.Sleep(2500);
                Shot d = game.Shoot();
                Assert.Equal(0, d.Differences(c, Right));
                Assert.True(d.Differences(c, Left) > 500);
                // With dx = 640 the left half of d is compared with the right half of c.
                Assert.Equal(0, d.Differences(c, Left, 640));
                Assert.False(game.HasExited);
            }
        }

        [Fact]
        public void EscapeReturnsToTitle()
        {
            using (var game = Start())
            {
                game.Click(TitleX, BugY[2]);
                Assert.True(GameSession.IsStage(game.Shoot()));
                game.Escape();
                Assert.True(GameSession.IsTitleScreen(game.Shoot()));
            }
        }
    }
}
