/*
 * Runs a side-scrolling coin-collecting game on DxLib: Main opens the window, loads sprites, font
 * and colours, then calls Loop. Loop resets the shared static state through Start and runs
 * fixed-rate frames for 30 seconds. In each frame, Update moves the player and checks coins, and
 * Draw renders the screen. Every time the scroll offset passes a whole tile, Draw shifts the floor
 * and coin columns left and generates a new one. When time is up, Finish shows the score and
 * Ranking updates best.txt, then calls Loop again, so rounds repeat until the window closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using DxLibDLL;

namespace CoinStep
{
    class Program
    {
        //画面サイズ
        private static readonly int SCREEN_X = 800;
        private static readonly int SCREEN_Y = 600;
        //更新の時間(ms)
        private static readonly int TIMER_INTERVAL = 16;
        //マスサイズ
        private static readonly int TILE = 32;
        //登場するマスの個数
        private static readonly int COUNT = SCREEN_X / TILE + 1;

        //プレイヤーのy位置
        private static int _playerY = 0;
        //プレイヤーが床の上にいるときのy位置
        private static int _playerYBase = 0;
        //重力加速度
        private static int _gravity = 0;
        //プレイヤーの位置は上か
        private static bool _isTop = true;

        //床の画像
        private static int _ground;
        //背景の画像
        private static int _background;
        //コインの画像
        private static int[] _coin = new int[4];
        //プレイヤーの画像
        private static int[] _player = new int[9];
        //マス下部の画像
        private static int[] _grounds = new int[2];

        //床の移動量
        private static int _drawCount = 0;
        //コインの画像番号
        private static int _imageNumCoin = 0;
        //プレイヤーの画像番号
        private static int _imageNumPlayer = 0;
        //背景のx位置
        private static int _backgroundX = 0;

        //色指定
        private static uint _black, _white;
        private static uint[] _metals = new uint[3];

        //前回の描画時間
        private static int _timer;

        //経過時間カウンター
        private static Stopwatch _stopwatch;
        //コインの個数
        private static int _coinNum;
        /// <summary>
        /// Coin height above the floor for each column, in tiles; 0 means no coin, and -1 puts the
        /// coin below the floor surface, on the side where the upside-down player runs.
        /// </summary>
        private static int[] _heightCoin = new int[COUNT];
        /// <summary>
        /// Floor code for each column, one of -3, -1, 0, 1, 2, 3 or 4. Even codes are full-tile
        /// levels and odd codes are transition columns; the drawn level is ceil(|code / 2|), so 3
        /// and -3 both give 2.
        /// </summary>
        private static int[] _heightFloor = new int[COUNT];

        static void Main()
        {
            Init();
            Load();
            Loop();
            // Reached only after Loop returns, which happens when ProcessMessage reports an end,
            // because Ranking keeps starting new rounds.
            DX.DxLib_End();
        }

        private static void Init()
        {
            // DxLib takes the window mode and screen size before DxLib_Init, so these two calls
            // have to come first.
            DX.ChangeWindowMode(DX.TRUE);

            DX.SetGraphMode(SCREEN_X, SCREEN_Y, 32);

            if (DX.DxLib_Init() < 0) { return; }

            // Drawing goes to the back buffer, which Draw shows with ScreenFlip.
            DX.SetDrawScreen(DX.DX_SCREEN_BACK);
        }

        private static void Load()
        {
            _ground = DX.LoadGraph("Sprite/Ground.png");
            _background = DX.LoadGraph("Sprite/Background.png");

            // Splits each sheet into equal cells: Grounds gives 2 images of 16x32, Player gives 9
            // images of 16x16 in a 3x3 grid, and Coin gives 4 images of 8x8. DrawEXGraph later
            // stretches each image to TILE width.
            DX.LoadDivGraph("Sprite/Grounds.png", 2, 2, 1, TILE / 2, TILE, _grounds);
            DX.LoadDivGraph("Sprite/Player.png", 9, 3, 3, TILE / 2, TILE / 2, _player);
            DX.LoadDivGraph("Sprite/Coin.png", 4, 4, 1, TILE / 4, TILE / 4, _coin);

            DX.SetFontSize(TILE);
            // The font file is registered first so that ChangeFont can select it by its face name.
            DX.AddFontFile("keifont.ttf");
            DX.ChangeFont("けいふぉんと");
            DX.ChangeFontType(DX.DX_FONTTYPE_ANTIALIASING_EDGE);

            _black = DX.GetColor(0, 0, 0);
            _white = DX.GetColor(255, 255, 255);

            _metals[0] = DX.GetColor(255, 215, 0);
            _metals[1] = DX.GetColor(192, 192, 192);
            _metals[2] = DX.GetColor(184, 115, 51);

            DX.SetKeyInputStringColor(_black, _black, _white, _black, _black, _white, _black, _white);
        }

        private static void Start()
        {
            //プレイヤーの初期位置はy = 0
            _playerY = 0;
            _playerYBase = 0;
            _gravity = 0;
            _isTop = true;
            //得点はリセット
            _coinNum = 0;
            //移動距離もリセット
            _drawCount = 0;

            //初期化
            Array.Clear(_heightCoin, 0, _heightCoin.Length);
            Array.Clear(_heightFloor, 0, _heightFloor.Length);

            //時間を測る
            _timer = DX.GetNowCount();
        }

        private static void Loop()
        {
            //結果画面の後は裏画面に戻す
            DX.SetDrawScreen(DX.DX_SCREEN_BACK);
            // Start runs at the top of every round, so a round started again from Ranking begins
            // with a flat floor, no coins and a zero score.
            Start();
            _stopwatch = new Stopwatch();
            _stopwatch.Start();
            while (DX.ProcessMessage() != -1)
            {
                //クリアしたか
                if (IsClear(_stopwatch.ElapsedMilliseconds)) { break; }

                //マスが移動したか
                bool isMoved = false;

                // The offset grows by 32 / 10 = 3 pixels per frame. After 11 frames it reaches 33,
                // is reset to 0, and the terrain moves one column.
                _drawCount += TILE / 10;

                if (_drawCount >= TILE)
                {
                    _drawCount = 0;
                    isMoved = true;
                }

                Update(isMoved);

                Draw(_drawCount, isMoved);

                // _timer is a target time that advances 16 ms per frame from the value Start
                // recorded. When a frame runs late, the wait drops to 1 ms so later frames catch
                // up.
                _timer += TIMER_INTERVAL;

                //指定ミリ時間たったら
                DX.WaitTimer(Math.Max(1, _timer - DX.GetNowCount()));
            }

            // The result screens draw straight to the front buffer, so their text appears without
            // ScreenFlip.
            DX.SetDrawScreen(DX.DX_SCREEN_FRONT);
            _stopwatch.Stop();
            Finish();
        }

        private static void Finish()
        {
            DX.DrawString(100, 100, $"{_coinNum}枚とれたね！", _black, _white);
            DX.WaitTimer(1000);
            DX.DrawString(100, 200, "いずれかのキーを押して続けます", _black, _white);

            // Busy-waits until any key is down.
            while (DX.CheckHitKeyAll() == 0) { }

            // Draw clears and repaints the last game frame, which removes the messages before the
            // ranking is shown.
            Draw(_drawCount, false);
            Ranking();
        }

        private static void Ranking()
        {
            // best.txt must hold at least three lines of the form score,date,name with an integer
            // score first; lines[2] is the third place.
            var lines = File.ReadLines("best.txt").ToList();

            //3位の得点と比較しています
            if (_coinNum > int.Parse(lines[2].Split(',')[0]))
            {
                DX.DrawString(50, 100, "ハイスコア更新！", _black, _white);
                DX.DrawString(50, 200, "名前を入力してください", _black, _white);

                var name = new StringBuilder(20);
                DX.KeyInputString(100, 250, 20, name, DX.FALSE);

                // The new entry is appended last, and the stable sort then puts it below any older
                // entry with the same score. Removing the last line keeps the file's line count
                // unchanged. Because the new score is strictly higher than third place, the new
                // entry is never the one removed.
                lines.Add($"{_coinNum},{DateTime.Now},{name}");
                lines = lines.OrderByDescending(x => int.Parse(x.Split(',')[0])).ToList();
                lines.RemoveAt(lines.Count - 1);
                File.WriteAllLines("best.txt", lines);

                Draw(_drawCount, false);
            }

            DX.DrawString(50, 100, "これまでのハイスコア", _black, _white);

            for (int i = 0; i < lines.Count; i++)
            {
                // Each rank gets its own colour from _metals, which holds three.
                DX.DrawString(100, 200 + 100 * i, lines[i], _metals[i], _white);
            }

            DX.WaitTimer(1000);
            DX.DrawString(50, 500, "いずれかのキーを押して続けます", _black, _white);

            while (DX.CheckHitKeyAll() == 0) { }

            // Starts the next round. Loop switches back to the back buffer first.
            Loop();
        }

        //30秒たったか
        private static bool IsClear(long time)
        {
            if (time >= 30000) { return true; }
            return false;
        }

        private static void Update(bool isMoved)
        {
            //マスが一つ移動するごとにやる計算
            if (isMoved)
            {
                //コインの高さ計算
                var coinY = 300 - TILE * ((int)Math.Ceiling(Math.Abs(_heightFloor[2] / 2f))
                                          + _heightCoin[2]);

                // Only column 2 is tested. The coin counts when it lies within TILE / 2 = 16
                // pixels of the player's y, or of _playerY + 64 when the player is on the
                // underside. Clearing the height to 0 removes the coin from drawing.
                if (_isTop && coinY != 0 && Math.Abs(coinY - _playerY) <= TILE / 2)
                {
                    _coinNum++;
                    _heightCoin[2] = 0;
                }
                else if (!_isTop && coinY != 0 && Math.Abs(coinY - (_playerY + TILE * 2)) <= TILE / 2)
                {
                    _coinNum++;
                    _heightCoin[2] = 0;
                }
            }

            // IsGround also refreshes _playerYBase for the current column, which the else branch
            // needs when it snaps the player onto the floor.
            if (!IsGround())
            {
                // Gravity grows by 1 pixel per frame for each frame spent in the air.
                _gravity++;
            }
            else
            {
                //地面
                _playerY = _playerYBase;
                _gravity = 0;
            }

            // Jumping takes a grounded player. On top, the velocity is -32 / 3 = -10. From the
            // underside, the player returns to the top with -32 / 6 = -5.
            if ((DX.GetMouseInput() & DX.MOUSE_INPUT_LEFT) != 0 && IsGround())
            {
                if (_isTop)
                {
                    //上にいたらジャンプ
                    _gravity = -TILE / 3;
                }
                else
                {
                    //下にいたら上にあるマスに移動
                    _isTop = true;
                    _gravity = -TILE / 6;
                }
            }
            if ((DX.GetMouseInput() & DX.MOUSE_INPUT_RIGHT) != 0 && IsGround())
            {
                _isTop = false;
            }

            // Screen y grows downward, so a negative gravity value moves the player up.
            _playerY += _gravity;

            _backgroundX -= 3;
        }

        private static bool IsGround()
        {
            var tmpY = (int)Math.Abs(Math.Ceiling(_heightFloor[2] / 2f));
            // The floor top for column 2, minus one tile for the player's height. For example,
            // code 0 gives 300 - 32 = 268, and code 4 gives 300 - 32 * 3 = 204.
            _playerYBase = 300 - TILE * (tmpY + 1);
            return _playerYBase <= _playerY;
        }

        /// <summary>
        /// isMoved true means this frame advances the terrain and the animation frames; count is the
        /// scroll offset in pixels (0 to 31).
        /// </summary>
        private static void Draw(int count, bool isMoved = true)
        {
            if (isMoved)
            {
                // PlaceFloor has to run before PlaceCoin, because PlaceCoin reads the newly
                // generated last floor column.
                PlaceFloor();
                PlaceCoin();

                _imageNumCoin++;
                if (_imageNumCoin >= 4) { _imageNumCoin = 0; }

                _imageNumPlayer++;
                if (_imageNumPlayer >= 9) { _imageNumPlayer = 0; }
            }

            DX.ClearDrawScreen();

            //背景はループ
            MoveBackground();

            DX.DrawString(200, 30, $"コイン : {_coinNum}枚", _black, _white);

            //残り時間の表示
            var time = (30000 - _stopwatch.ElapsedMilliseconds) / 1000f;
            DX.DrawString(500, 30, $"残り時間 : {time:F1}秒", _black, _white);

            for (int i = 0; i < COUNT; i++)
            {
                //ナゾの計算式(数学的処理)によってマスの高さをはじき出します
                var tmpY = (int)Math.Ceiling(Math.Abs(_heightFloor[i] / 2f));

                // Even codes draw a one-tile block. Odd positive codes draw _grounds[0] and odd
                // negative codes draw _grounds[1], each two tiles tall from the same top.
                if (Math.Abs(_heightFloor[i] % 2) == 0)
                {
                    DrawEXGraph(-count + TILE * i, 300 - TILE * tmpY, TILE, _ground);
                }
                else if (_heightFloor[i] > 0)
                {
                    DrawEXGraph(-count + TILE * i, 300 - TILE * tmpY, TILE * 2, _grounds[0]);
                }
                else if (_heightFloor[i] < 0)
                {
                    DrawEXGraph(-count + TILE * i, 300 - TILE * tmpY, TILE * 2, _grounds[1]);
                }
                else
                {
                    throw new Exception();
                }

                if (_heightCoin[i] != 0)
                {
                    DrawEXGraph(-count + TILE * i,
                              300 - TILE * (tmpY + _heightCoin[i]),
                              TILE,
                              _coin[_imageNumCoin]);
                }
            }

            if (_isTop)
            {
                DrawEXGraph(TILE, _playerY, TILE, _player[_imageNumPlayer]);
            }
            else
            {
                // A negative height draws the sprite upside down. It spans from _playerY + 96 up
                // to _playerY + 64, under the floor.
                DrawEXGraph(TILE, _playerY + TILE * 3, -TILE, _player[_imageNumPlayer]);
            }

            DX.ScreenFlip();
        }

        private static void PlaceFloor()
        {
            // Shifts every column one place left; afterwards index COUNT - 2 holds the previous
            // last column, and the last slot is overwritten below.
            Array.Copy(_heightFloor, 1, _heightFloor, 0, COUNT - 1);

            var random = new Random();

            // rnd is 0 to 9, so rnd <= 8 has a 9 in 10 chance and rnd <= 7 has a 4 in 5 chance.
            var rnd = random.Next(10);

            // The next code depends only on the previous last column. The possible chains are 0 to
            // 1 to 2 or 3, 2 to 3 to 4, 4 to -3 to 2 or -1, and 2 to -1 to 0. Every branch yields
            // a code the switch handles, so starting from the all-zero floor set by Start, the
            // default is never reached.
            switch (_heightFloor[_heightFloor.Length - 2])
            {
                case 0:
                    if (rnd <= 8) { _heightFloor[_heightFloor.Length - 1] = 0; }
                    else { _heightFloor[_heightFloor.Length - 1] = 1; }
                    break;
                case 1:
                    if (rnd <= 8) { _heightFloor[_heightFloor.Length - 1] = 2; }
                    else { _heightFloor[_heightFloor.Length - 1] = 3; }
                    break;
                case -1:
                    _heightFloor[_heightFloor.Length - 1] = 0;
                    break;
                case 2:
                    if (rnd <= 7) { _heightFloor[_heightFloor.Length - 1] = 2; }
                    else if (rnd <= 8) { _heightFloor[_heightFloor.Length - 1] = -1; }
                    else { _heightFloor[_heightFloor.Length - 1] = 3; }
                    break;
                case 3:
                    _heightFloor[_heightFloor.Length - 1] = 4;
                    break;
                case -3:
                    if (rnd <= 8) { _heightFloor[_heightFloor.Length - 1] = 2; }
                    else { _heightFloor[_heightFloor.Length - 1] = -1; }
                    break;
                case 4:
                    if (rnd <= 8) { _heightFloor[_heightFloor.Length - 1] = 4; }
                    else { _heightFloor[_heightFloor.Length - 1] = -3; }
                    break;
                default:
                    throw new InvalidOperationException();
            }
        }

        private static void PlaceCoin()
        {
            Array.Copy(_heightCoin, 1, _heightCoin, 0, COUNT - 1);

            //もし直前の床が奇数個分(半分)の高さだったら
            if (_heightFloor.Last() % 2 != 0)
            {
                _heightCoin[_heightCoin.Length - 1] = 0;
            }
            else
            {
                var random = new Random();

                var rnd = random.Next(10);

                // The transitions are: -1 stays -1 with 8 in 10 chance, otherwise becomes 1. 0
                // always becomes 1. 1 stays 1 for rnd 0 to 4, becomes -1 for 5 to 7, and becomes 2
                // for 8 or 9. 2 becomes 0. The new value depends on the previous last column, not
                // on column 2, so collecting a coin does not change generation.
                switch (_heightCoin[_heightCoin.Length - 2])
                {
                    case -1:
                        if (rnd < 8) { _heightCoin[_heightCoin.Length - 1] = -1; }
                        else { _heightCoin[_heightCoin.Length - 1] = 1; }
                        break;
                    case 0:
                        _heightCoin[_heightCoin.Length - 1] = 1;
                        break;
                    case 1:
                        if (rnd <= 4) { _heightCoin[_heightCoin.Length - 1] = 1; }
                        else if (rnd <= 7) { _heightCoin[_heightCoin.Length - 1] = -1; }
                        else { _heightCoin[_heightCoin.Length - 1] = 2; }
                        break;
                    case 2:
                        _heightCoin[_heightCoin.Length - 1] = 0;
                        break;
                    default:
                        throw new InvalidOperationException();
                }
            }
        }

        private static void MoveBackground()
        {
            DX.DrawGraph(_backgroundX, 0, _background, DX.FALSE);
            // Two copies of the image are drawn 1200 pixels apart. _backgroundX drops 3 per frame
            // in Update and is reset to 0 at -1200, so the second copy's position becomes the
            // first's.
            DX.DrawGraph(_backgroundX + 1200, 0, _background, DX.FALSE);

            if (_backgroundX <= -1200) { _backgroundX = 0; }
        }

        /// <summary>
        /// Draws at a fixed width of TILE; height may be negative to flip the image.
        /// </summary>
        private static void DrawEXGraph(int x, int y, int height, int GrHandle, int TransFlag = DX.TRUE)
        {
            // The width is always TILE, and the bottom edge is y + height.
            DX.DrawExtendGraph(x, y, x + TILE, y + height, GrHandle, TransFlag);
        }
    }
}
