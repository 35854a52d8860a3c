/*
 * Runs the built game under a private Xvfb X server, drives it with xdotool and reads the screen
 * back as raw RGB. Display starts Xvfb and learns its display name, and GameSession passes that
 * name as DISPLAY to the game and to every helper tool it runs. Shoot grabs the root window
 * through xwd and ImageMagick's convert, and Shot indexes those bytes as a 1280x720 image. Inputs
 * sleep after each step so the game can read them in its own frame loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework;

namespace BugXNA.Tests
{
    // Xvfb の画面 1 枚: テスト クラスの間で共有する
    public sealed class Display : IDisposable
    {
        public const int Width = 1280, Height = 720;
        readonly Process xvfb;
        public readonly string Name;

        public Display()
        {
            // -displayfd 1 makes Xvfb choose a free display number and print it on stdout, so
            // tests never need a fixed number.
            xvfb = Process.Start(new ProcessStartInfo("Xvfb", $"-displayfd 1 -nolisten tcp -screen 0 {Width}x{Height}x24")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // The first stdout line is the number alone, e.g. "3" gives ":3"; the constructor
            // blocks until Xvfb prints it.
            Name = ":" + xvfb.StandardOutput.ReadLine().Trim();
        }

        public void Dispose()
        {
            xvfb.Kill();
            xvfb.WaitForExit();
        }
    }

    // ビルドしたゲームを 1 つ起動し、マウスとキーボードで遊び、画面を読む
    public sealed class GameSession : IDisposable
    {
        readonly Display display;
        readonly Process game;

        public GameSession(Display display)
        {
            this.display = display;
            // The pointer is placed before the game starts, so the game's first read of the mouse
            // sees it at x = 640, y = 650.
            MoveTo(Display.Width / 2, 650);
            var info = new ProcessStartInfo("dotnet", "BugXNA.dll") { WorkingDirectory = AppContext.BaseDirectory };
            info.Environment["DISPLAY"] = display.Name;
            // Asks OpenAL Soft for its null backend, so the game runs without a sound device.
            info.Environment["ALSOFT_DRIVERS"] = "null";
            game = Process.Start(info);
        }

        public bool HasExited => game.HasExited;

        // ウィンドウ "Bug's Bug" が出て、タイトルのモデルが描かれるまで待つ
        public bool WaitForTitle()
        {
            // At most 300 tries 200 ms apart, about a minute plus tool time; it gives up early if
            // the game process exits.
            for (int i = 0; i < 300 && !game.HasExited; i++)
            {
                if (Tool("xdotool", "search --name \"^Bug's Bug$\"").Length > 0 && IsTitleScreen(Shoot()))
                {
                    return true;
                }
                Thread.Sleep(200);
            }
            return false;
        }

        public static bool IsTitleScreen(Shot s)
        {
            // Needs a black top-left corner and a pixel at (640, 45) with both red and blue above
            // 200.
            return s.At(10, 10) == Color.Black && s.At(640, 45).R > 200 && s.At(640, 45).B > 200;
        }

        public static bool IsStage(Shot s)
        {
            // Both the top-left and the bottom-right corner must be exactly blue.
            return s.At(10, 10) == Color.Blue && s.At(1270, 710) == Color.Blue;
        }

        // SDL は XTest の移動 (mousemove_relative) を受けて初めてマウス位置を読み直す
        public void MoveTo(int x, int y) => Tool("xdotool", $"mousemove {x - 1} {y} mousemove_relative 1 0");

        // ゲームは 1 フレーム (50ms) に 1 回入力を読むので、数フレーム押し続ける
        public void Click(int x, int y, int button = 1)
        {
            MoveTo(x, y);
            Thread.Sleep(150);
            Tool("xdotool", $"mousedown {button}");
            Thread.Sleep(250);
            Tool("xdotool", $"mouseup {button}");
            Thread.Sleep(300);
        }

        public void Drag(int x0, int x1, int y, int button)
        {
            MoveTo(x0, y);
            Thread.Sleep(150);
            Tool("xdotool", $"mousedown {button}");
            // Steps 10 pixels per 50 ms toward x1; for 300 to 400 it visits 300, 310, ... 390 and
            // releases the button at 390.
            for (int x = x0; x != x1; x += Math.Sign(x1 - x0) * 10)
            {
                MoveTo(x, y);
                Thread.Sleep(50);
            }
            Tool("xdotool", $"mouseup {button}");
            Thread.Sleep(300);
        }

        public void Escape()
        {
            Tool("xdotool", "keydown Escape");
            Thread.Sleep(250);
            Tool("xdotool", "keyup Escape");
            Thread.Sleep(300);
        }

        /// <summary>
        /// convert writes bare 8-bit RGB with no header, 1280 * 720 * 3 = 2,764,800 bytes for the
        /// whole screen.
        /// </summary>
        public Shot Shoot() => new Shot(Tool("sh", "-c \"xwd -root -silent | convert xwd:- -depth 8 rgb:-\""));

        byte[] Tool(string file, string args)
        {
            var info = new ProcessStartInfo(file, args) { RedirectStandardOutput = true };
            info.Environment["DISPLAY"] = display.Name;
            using (var p = Process.Start(info))
            using (var output = new MemoryStream())
            {
                // All stdout is read before WaitForExit, so a large output such as a screenshot
                // cannot fill the pipe and stall the child.
                p.StandardOutput.BaseStream.CopyTo(output);
                p.WaitForExit();
                return output.ToArray();
            }
        }

        public void Dispose()
        {
            // The game may have already quit on its own; it is killed only if still running, and
            // waited for either way.
            if (!game.HasExited)
            {
                game.Kill();
            }
            game.WaitForExit();
        }
    }

    // スクリーンショット (RGB 8bit)
    public sealed class Shot
    {
        readonly byte[] rgb;

        public Shot(byte[] rgb)
        {
            this.rgb = rgb;
        }

        public Color At(int x, int y)
        {
            // Row-major with 3 bytes per pixel: (640, 45) starts at (45 * 1280 + 640) * 3 =
            // 174720.
            int i = (y * Display.Width + x) * 3;
            return new Color(rgb[i], rgb[i + 1], rgb[i + 2]);
        }

        // 領域 r の中で、other の (dx, 0) ずらした画素と違う画素の数
        public int Differences(Shot other, Rectangle r, int dx = 0)
        {
            // Right and Bottom are exclusive, so Rectangle(0, 0, 640, 720) covers x 0..639.
            int n = 0;
            for (int y = r.Top; y < r.Bottom; y++)
            {
                for (int x = r.Left; x < r.Right; x++)
                {
                    Color a = At(x, y), b = other.At(x + dx, y);
                    // A pixel counts only if its summed channel differences exceed 24, which
                    // ignores small colour noise.
                    if (Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) > 24)
                    {
                        n++;
                    }
                }
            }
            return n;
        }
    }
}
