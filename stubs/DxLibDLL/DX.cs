// Stand-in for the DX Library's C# binding (DxLibDLL.DX), which wraps a Windows-only native DLL.
// There is no window and nothing is drawn: standard input stands in for the mouse and keyboard
// (one line = one input event, its end = the window closed) and DrawString writes its text to
// standard output. Only the members that Program.cs calls are here.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;

namespace DxLibDLL
{
    public static class DX
    {
        public const int TRUE = 1;
        public const int FALSE = 0;
        public const int DX_SCREEN_FRONT = -4;
        public const int DX_SCREEN_BACK = -2;
        public const int DX_FONTTYPE_ANTIALIASING_EDGE = 1;
        public const int MOUSE_INPUT_LEFT = 1;
        public const int MOUSE_INPUT_RIGHT = 2;

        //標準入力から届いた行
        private static readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        //このフレームに押されているボタン
        private static int _mouse = 0;
        //最後に渡したハンドル
        private static int _handle = 0;

        public static int DxLib_Init()
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) { _lines.Add(line); }
                _lines.CompleteAdding();
            });
            reader.IsBackground = true;
            reader.Start();
            return 0;
        }

        public static int ProcessMessage()
        {
            _mouse = 0;
            if (_lines.TryTake(out var line))
            {
                if (line == "l") { _mouse = MOUSE_INPUT_LEFT; }
                else if (line == "r") { _mouse = MOUSE_INPUT_RIGHT; }
                return 0;
            }
            return _lines.IsCompleted ? -1 : 0;
        }

        public static int GetMouseInput()
        {
            return _mouse;
        }

        public static int CheckHitKeyAll()
        {
            // Any line, even an empty one, counts as a key and is used up. Once input has ended
            // the call exits the process with code 0, whereas DX Library's CheckHitKeyAll only
            // returns whether a key is held.
            if (_lines.TryTake(out _)) { return 1; }
            // No key can come once the window is closed.
            if (_lines.IsCompleted) { Environment.Exit(0); }
            return 0;
        }

        public static int KeyInputString(int x, int y, ulong CharMaxLength, StringBuilder StrBuffer, int CancelValidFlag)
        {
            // Waits with no limit for the next line and exits with code 0 if input has ended,
            // where the library takes the text typed in the window.
            if (!_lines.TryTake(out var line, Timeout.Infinite)) { Environment.Exit(0); }
            // The native side writes into a buffer of the StringBuilder's Capacity, and no more than
            // that is copied back.
            var length = Math.Min((int)CharMaxLength, StrBuffer.Capacity);
            StrBuffer.Append(line.Length > length ? line.Substring(0, length) : line);
            return 0;
        }

        public static int DrawString(int x, int y, string String, uint Color, uint EdgeColor)
        {
            Console.WriteLine(String);
            return 0;
        }

        public static int GetNowCount()
        {
            return Environment.TickCount;
        }

        public static int WaitTimer(int WaitTime)
        {
            Thread.Sleep(WaitTime);
            return 0;
        }

        public static int LoadGraph(string FileName)
        {
            return File.Exists(FileName) ? ++_handle : -1;
        }

        public static int LoadDivGraph(string FileName, int AllNum, int XNum, int YNum, int XSize, int YSize, int[] HandleBuf)
        {
            for (int i = 0; i < AllNum; i++)
            {
                HandleBuf[i] = LoadGraph(FileName);
            }
            return HandleBuf[0] == -1 ? -1 : 0;
        }

        public static uint GetColor(int Red, int Green, int Blue)
        {
            return (uint)((Red << 16) | (Green << 8) | Blue);
        }

        public static int ChangeWindowMode(int Flag) { return 0; }
        public static int SetGraphMode(int ScreenSizeX, int ScreenSizeY, int ColorBitDepth) { return 0; }
        public static int DxLib_End() { return 0; }
        public static int SetDrawScreen(int DrawScreen) { return 0; }
        public static int SetFontSize(int FontSize) { return 0; }
        public static int AddFontFile(string FontFilePath) { return 0; }
        public static int ChangeFont(string FontName) { return 0; }
        public static int ChangeFontType(int FontType) { return 0; }
        public static int SetKeyInputStringColor(uint NmlStr, uint NmlCur, uint IMEStrBack, uint IMECur, uint IMELine,
                                                 uint IMESelectStr, uint IMEModeStr, uint NmlStrE) { return 0; }
        public static int ClearDrawScreen() { return 0; }
        public static int ScreenFlip() { return 0; }
        public static int DrawGraph(int x, int y, int GrHandle, int TransFlag) { return 0; }
        public static int DrawExtendGraph(int x1, int y1, int x2, int y2, int GrHandle, int TransFlag) { return 0; }
    }
}
