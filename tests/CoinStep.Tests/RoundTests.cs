using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DxLibDLL;
using Xunit;

namespace CoinStep.Tests
{
    /// <summary>
    /// Plays whole rounds of the built game through the stand-in's standard input and output.
    /// </summary>
    public class RoundTests : IDisposable
    {
        /// <summary>
        /// No input is typed while a round plays, so the whole round gets a far longer limit than
        /// any single step after it.
        /// </summary>
        private static readonly TimeSpan RUN_TIMEOUT = TimeSpan.FromSeconds(150);
        private static readonly TimeSpan STEP_TIMEOUT = TimeSpan.FromSeconds(30);
        private const string KEY_PROMPT = "いずれかのキーを押して続けます";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and its own
        /// best.txt.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("coinstep").FullName;
        private readonly BlockingCollection<string> _output = new BlockingCollection<string>();
        private Process _game;

        public RoundTests()
        {
            var output = AppContext.BaseDirectory;
            // The game is started with this folder as its working directory, so its relative paths
            // find these copies and its writes to best.txt stay here.
            File.Copy(Path.Combine(output, "best.txt"), Path.Combine(_folder, "best.txt"));
            Directory.CreateDirectory(Path.Combine(_folder, "Sprite"));
            foreach (var file in Directory.GetFiles(Path.Combine(output, "Sprite")))
            {
                File.Copy(file, Path.Combine(_folder, "Sprite", Path.GetFileName(file)));
            }
        }

        public void Dispose()
        {
            // The game can still be waiting for input if a test failed midway, and it has to be
            // killed before the folder can be deleted.
            if (_game != null && !_game.HasExited) { _game.Kill(); }
            Directory.Delete(_folder, true);
        }

        private void StartGame()
        {
            var info = new ProcessStartInfo("dotnet", $"\"{typeof(DX).Assembly.Location}\"")
            {
                WorkingDirectory = _folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8,
            };
            _game = Process.Start(info);
            _game.OutputDataReceived += (sender, e) =>
            {
                // A null line means the game's output has closed. Completing the queue makes a
                // waiting ReadUntil fail at once instead of at its deadline.
                if (e.Data == null) { _output.CompleteAdding(); }
                else { _output.Add(e.Data); }
            };
            _game.BeginOutputReadLine();
        }

        /// <summary>
        /// Reads output lines until one matches, returning all lines read, the matching one last.
        /// </summary>
        private string[] ReadUntil(Func<string, bool> match, TimeSpan timeout)
        {
            var seen = new List<string>();
            // One deadline covers every line read, so the timeout bounds the whole wait rather
            // than each line.
            var deadline = DateTime.UtcNow + timeout;
            do
            {
                var left = deadline - DateTime.UtcNow;
                // TryTake rejects negative timeouts other than minus one. A deadline that has
                // passed therefore becomes zero, which still takes a line that is already queued.
                Assert.True(_output.TryTake(out var line, left > TimeSpan.Zero ? left : TimeSpan.Zero),
                            "game output ended or timed out after: " + seen.LastOrDefault());
                seen.Add(line);
            } while (!match(seen.Last()));
            return seen.ToArray();
        }

        private void Type(string line)
        {
            _game.StandardInput.WriteLine(line);
            _game.StandardInput.Flush();
        }

        private void CloseAndExpectExit()
        {
            _game.StandardInput.Close();
            Assert.True(_game.WaitForExit((int)STEP_TIMEOUT.TotalMilliseconds));
            Assert.Equal(0, _game.ExitCode);
        }

        private static bool IsResult(string line)
        {
            return Regex.IsMatch(line, "^[0-9]+枚とれたね！$");
        }

        [Fact]
        public void NewRecordIsNamedAndSavedThenANewRunStarts()
        {
            StartGame();
            var result = ReadUntil(IsResult, RUN_TIMEOUT).Last();
            // The count is the digits before 枚, for example 12 from the result line of a 12-coin
            // run.
            var coins = int.Parse(result.Substring(0, result.IndexOf('枚')));
            ReadUntil(x => x == KEY_PROMPT, STEP_TIMEOUT);
            Type("");
            ReadUntil(x => x == "名前を入力してください", STEP_TIMEOUT);
            // A name of the full 20 characters that the game takes.
            Type("CoinCollectorChampio");
            ReadUntil(x => x == "これまでのハイスコア", STEP_TIMEOUT);
            var ranking = ReadUntil(x => x == KEY_PROMPT, STEP_TIMEOUT).SkipLast(1).ToArray();

            var saved = File.ReadAllLines(Path.Combine(_folder, "best.txt"));
            Assert.Equal(saved, ranking);
            Assert.Equal(3, saved.Length);
            // The new score must come first, with the typed name as its last comma-separated
            // field.
            Assert.Matches($"^{coins},.+,CoinCollectorChampio$", saved[0]);
            Assert.True(coins > 0);
            Assert.Equal(saved.OrderByDescending(x => int.Parse(x.Split(',')[0])), saved);

            Type("");
            ReadUntil(x => x == "コイン : 0枚", STEP_TIMEOUT);
            CloseAndExpectExit();
        }

        [Fact]
        public void NoNewRecordLeavesTheRankingAsItIs()
        {
            var best = Path.Combine(_folder, "best.txt");
            // With every place at 9999, the test expects the run's score to stay out of the
            // ranking. The raw bytes are compared at the end to show the file was not rewritten,
            // even with the same text.
            File.WriteAllText(best, "9999,-,a\n9999,-,b\n9999,-,c\n");
            var before = File.ReadAllBytes(best);
            StartGame();
            ReadUntil(IsResult, RUN_TIMEOUT);
            ReadUntil(x => x == KEY_PROMPT, STEP_TIMEOUT);
            Type("");
            var shown = ReadUntil(x => x == KEY_PROMPT, STEP_TIMEOUT);

            Assert.DoesNotContain("ハイスコア更新！", shown);
            Assert.DoesNotContain("名前を入力してください", shown);
            Assert.Equal(new[] { "これまでのハイスコア", "9999,-,a", "9999,-,b", "9999,-,c", KEY_PROMPT },
                         shown.SkipWhile(x => x != "これまでのハイスコア"));
            CloseAndExpectExit();
            Assert.Equal(before, File.ReadAllBytes(best));
        }
    }
}
