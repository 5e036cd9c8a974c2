using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using DxLibDLL;
using Xunit;

namespace CoinStep.Tests
{
    /// <summary>
    /// The rules of a run, through Program's own private static members. They share Program's
    /// static state, so they stay in this one class and never run in parallel.
    /// </summary>
    public class RulesTests
    {
        private const int TILE = 32;
        //床の高さ0に立っているときのy位置
        private const int STANDING_Y = 300 - TILE;

        private static readonly Type _program = typeof(DX).Assembly.GetType("CoinStep.Program");
        //スタンドインの標準入力
        private static readonly StreamWriter _input = OpenInput();

        /// <summary>
        /// Runs once, from _input's static initializer. SetIn has to come before DxLib_Init,
        /// because the reader thread that DxLib_Init starts blocks in Console.In.ReadLine right
        /// away.
        /// </summary>
        private static StreamWriter OpenInput()
        {
            var server = new AnonymousPipeServerStream(PipeDirection.Out);
            Console.SetIn(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle)));
            DX.DxLib_Init();
            return new StreamWriter(server) { AutoFlush = true };
        }

        public RulesTests()
        {
            Call("Start");
            Set("_playerY", STANDING_Y);
        }

        private static void Call(string name, params object[] args)
        {
            _program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        private static void Set(string name, object value)
        {
            _program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        private static T Get<T>(string name)
        {
            return (T)_program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>
        /// One frame as Loop runs it; a click is typed first and arrives in this frame.
        /// </summary>
        private static void Frame(string click = null, bool isMoved = false)
        {
            if (click != null) { _input.WriteLine(click); }
            var deadline = DateTime.UtcNow.AddSeconds(10);
            // The reader thread may not have queued the typed line yet, so ProcessMessage repeats
            // until the click shows, for at most ten seconds. With no click, a single call clears
            // the mouse state.
            do { DX.ProcessMessage(); }
            while (click != null && DX.GetMouseInput() == 0 && DateTime.UtcNow < deadline);
            Call("Update", isMoved);
        }

        [Fact]
        public void LeftClickJumpsOnlyFromTheGround()
        {
            Frame("l");
            // TILE / 3 is 10 in integer division, so a jump starts at gravity -10.
            Assert.Equal(-TILE / 3, Get<int>("_gravity"));
            Assert.True(Get<int>("_playerY") < STANDING_Y);

            var y = Get<int>("_playerY");
            Frame();
            Assert.True(Get<int>("_playerY") < y);

            //空中でのクリックは何もしない
            var gravity = Get<int>("_gravity");
            Frame("l");
            // Gravity still rises by its one-per-frame step, and the right click below does not
            // take the player underneath.
            Assert.Equal(gravity + 1, Get<int>("_gravity"));
            Frame("r");
            Assert.True(Get<bool>("_isTop"));
        }

        [Fact]
        public void RightClickGoesBelowAndLeftClickComesBack()
        {
            Frame("r");
            Assert.False(Get<bool>("_isTop"));

            Frame("l");
            Assert.True(Get<bool>("_isTop"));
            // TILE / 6 is 5, so coming back up starts at gravity -5.
            Assert.Equal(-TILE / 6, Get<int>("_gravity"));
        }

        [Theory]
        [InlineData(true, 1, 1)]
        [InlineData(true, 2, 0)]
        [InlineData(false, -1, 1)]
        public void CoinIsCollectedAtThePlayersHeight(bool isTop, int coinHeight, int collected)
        {
            Set("_isTop", isTop);
            Get<int[]>("_heightCoin")[2] = coinHeight;

            Frame(isMoved: true);

            Assert.Equal(collected, Get<int>("_coinNum"));
            // A collected coin's slot becomes 0, while a height-2 coin stays 2 when the player is
            // on top.
            Assert.Equal(collected == 1 ? 0 : coinHeight, Get<int[]>("_heightCoin")[2]);
        }

        [Fact]
        public void TerrainAndCoinsStayWithinTheHandledHeights()
        {
            // Repeated 5000 times, and every result is checked against the allowed sets: floors -3
            // and -1 to 4, coins -1 to 2.
            for (int i = 0; i < 5000; i++)
            {
                Call("PlaceFloor");
                Call("PlaceCoin");
                Assert.Subset(new[] { -3, -1, 0, 1, 2, 3, 4 }.ToHashSet(), Get<int[]>("_heightFloor").ToHashSet());
                Assert.Subset(new[] { -1, 0, 1, 2 }.ToHashSet(), Get<int[]>("_heightCoin").ToHashSet());
            }
        }
    }
}
