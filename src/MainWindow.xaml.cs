/*
 * Cuts a picture into 16 square tiles, stacks them at one starting point on the canvas, and moves
 * each one, one after another, to its cell in a grid while it spins two turns. Three clock groups
 * hold the rotation, X and Y animations, one child clock per tile in tile order, and the buttons
 * start or stop all three together. The AVI export seeks the three groups to each frame time,
 * renders the canvas to a temporary PNG and appends it as a video frame. Pieces must exist before
 * CreateAnimation runs, since it reads their target offsets.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AviFile;
using Microsoft.Win32;
using System.IO;
using System.Windows.Media.Imaging;
using System.Drawing.Imaging;
using Size = System.Windows.Size;
using Bitmap = System.Drawing.Bitmap;

namespace Example08_Clockgroup2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Tiles are SIZE by SIZE pixels in a NUM by NUM grid, so the top-left 280 by 280 region of
        /// the picture is used; DST_X moves the finished grid to the right on the canvas.
        /// </summary>
        const int DST_X = 183;
        const int NUM = 4;
        const int SIZE = 70;
        const int INI_X = -100;
        const int INI_Y = 105;
        /// <summary>
        /// TIME is both the length of each tile's move in seconds and the delay before the first
        /// one; tile i starts at i + TIME, so tile 15 runs from 16 s to 17 s.
        /// </summary>
        const int TIME = 1;
        const int TOTAL = 16;

        private ClockGroup _cgRot;
        private ClockGroup _cgTrX;
        private ClockGroup _cgTrY;
        /// <summary>
        /// Entry i is the grid cell that the i-th tile to move takes; each value 0 to 15 appears
        /// once, so every cell is filled. For example, ORDER[0] = 10 gives column 2 and row 2.
        /// </summary>
        private readonly int[] ORDER = new int[] { 10, 0, 13, 2, 15, 5, 8, 7, 1, 14, 4, 11, 9, 3, 12, 6 };
        private Piece[] _piece = new Piece[TOTAL];

        public MainWindow()
        {
            InitializeComponent();
            InitializeWindow();
        }

        private void btnAvi_Click(object sender, RoutedEventArgs e)
        {
            string filepath = GetAviFilePath();
            // A cancelled dialog returns an empty path, so nothing is written.
            if (0 < filepath.Length)
            {
                SaveAsAvi(filepath);
                MessageBox.Show("OK");
            }
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            _cgRot.Controller.Begin();
            _cgTrX.Controller.Begin();
            _cgTrY.Controller.Begin();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            _cgRot.Controller.Stop();
            _cgTrX.Controller.Stop();
            _cgTrY.Controller.Stop();
        }

        private CroppedBitmap GetCrpBmp(BitmapFrame vframe, int left, int top,
            int width, int height)
        {
            CroppedBitmap bmp = new CroppedBitmap();
            bmp.BeginInit();
            bmp.Source = vframe;
            bmp.SourceRect = new Int32Rect(left, top, width, height);  
            bmp.EndInit();
            return bmp;
        }

        private string GetAviFilePath()
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "aviファイル|*.avi;*.avi";
            string filepath = string.Empty;
            // ShowDialog returns a nullable bool, so both false and null count as a cancel.
            if (true == dlg.ShowDialog())
            {   filepath = dlg.FileName; }
            return filepath;
        }

        private void CreateAnimation()
        {
            var pl_crot = new ParallelTimeline();
            var pl_ctrx = new ParallelTimeline();
            var pl_ctry = new ParallelTimeline();

            RotateTransform[] cRot = new RotateTransform[TOTAL];
            TranslateTransform[] cTrX = new TranslateTransform[TOTAL];
            TranslateTransform[] cTrY = new TranslateTransform[TOTAL];

            TimeSpan duration = new TimeSpan(0, 0, TIME);
            CircleEase easingFunc = new CircleEase { EasingMode = EasingMode.EaseOut };
            for (int i = 0; i < TOTAL; i++)
            {
                TimeSpan beginTime = new TimeSpan(0, 0, i + TIME);
                cRot[i] = new RotateTransform();
                // The centre is 35,35, so each tile spins about its own middle.
                cRot[i].CenterX = SIZE / 2;
                cRot[i].CenterY = SIZE / 2;
                cTrX[i] = new TranslateTransform();
                cTrY[i] = new TranslateTransform();
                // Rotation comes first, around the tile's own centre, and the translations are
                // applied after it, so the spin does not change where the tile ends up.
                TransformGroup tGroup = new TransformGroup();
                tGroup.Children.Add(cRot[i]);
                tGroup.Children.Add(cTrX[i]);
                tGroup.Children.Add(cTrY[i]);
                _piece[i].RenderTransform = tGroup;

                // Only a target is given, so the angle runs from its current value of 0 up to 720,
                // two full turns.
                DoubleAnimation aRot = new DoubleAnimation(720, new Duration(duration));
                aRot.BeginTime = beginTime;
                aRot.EasingFunction = easingFunc;
                pl_crot.Children.Add(aRot);

                DoubleAnimation aTrX = new DoubleAnimation(_piece[i].DestX, new Duration(duration));
                aTrX.BeginTime = beginTime;
                aTrX.EasingFunction = easingFunc;
                pl_ctrx.Children.Add(aTrX);

                DoubleAnimation aTrY = new DoubleAnimation(_piece[i].DestY, new Duration(duration));
                aTrY.BeginTime = beginTime;
                aTrY.EasingFunction = easingFunc;
                pl_ctry.Children.Add(aTrY);
            }
            // Each group's Children follow the order in which the animations were added, so child
            // i belongs to tile i, as the loop below needs.
            _cgRot = pl_crot.CreateClock();
            _cgTrX = pl_ctrx.CreateClock();
            _cgTrY = pl_ctry.CreateClock();

            for (int i = 0; i < TOTAL; i++)
            {
                cRot[i].ApplyAnimationClock(RotateTransform.AngleProperty, (AnimationClock)_cgRot.Children[i]);
                cTrX[i].ApplyAnimationClock(TranslateTransform.XProperty, (AnimationClock)_cgTrX.Children[i]);
                cTrY[i].ApplyAnimationClock(TranslateTransform.YProperty, (AnimationClock)_cgTrY.Children[i]);
            }

            // Stopping right away keeps every tile at rest until Start is pressed.
            _cgRot.Controller.Stop();
            _cgTrX.Controller.Stop();
            _cgTrY.Controller.Stop();
        }

        private void CreatePieces()
        {
            BitmapFrame vframe = BitmapFrame.Create(new Uri("Pic1.JPG", UriKind.Relative));

            for (int i = 0; i < TOTAL; i++)
            {
                _piece[i] = new Piece();
                Canvas.SetLeft(_piece[i], INI_X);
                Canvas.SetTop(_piece[i], INI_Y);
                int x = ORDER[i] / NUM * SIZE;
                int y = ORDER[i] % NUM * SIZE;
                // The tile already sits at INI_X, so the X translation is the target column minus
                // INI_X, for example 183 + 70 - (-100) = 353.
                _piece[i].DestX = DST_X + x - INI_X;
                // With row 2, for example, y = 140, so DestY = 140 - 105 = 35.
                _piece[i].DestY = y - INI_Y;
                _piece[i].Source = GetCrpBmp(vframe, x, y, SIZE, SIZE);
                cvs1.Children.Add(_piece[i]);
            }
        }

        private void InitializeWindow()
        {
            CreatePieces();
            CreateAnimation();
        }

        private void SaveAsAvi(string filepath)
        {
            const int fps = 48;
            const int sec = 18;
            // 48 fps for 18 seconds gives 864 frames, which covers the last tile finishing at 17
            // s.
            const int frames = fps * sec;
            var times = Enumerable.Range(0, frames).Select(t => t / (double)fps);
            var aviManager = new AviManager(filepath, false);
            VideoStream aviStream = null;

            string fname = "frame.png";
            foreach (var t in times)
            {
                _cgRot.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(t), TimeSeekOrigin.BeginTime);
                _cgTrX.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(t), TimeSeekOrigin.BeginTime);
                _cgTrY.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(t), TimeSeekOrigin.BeginTime);
                // The layout is refreshed before rendering so the image shows the transforms at
                // the new seek time.
                cvs1.UpdateLayout();

                // Canvasを画像に変換する
                cvs1.SaveImage(fname);
                var bitmap = new Bitmap(fname);
                // The first frame creates the stream, which takes its frame format from that
                // bitmap; every later frame is appended to it.
                if (aviStream == null) aviStream = aviManager.AddVideoStream(true, fps, bitmap);
                else aviStream.AddFrame(bitmap);
                // Disposing releases the lock on frame.png, so the next SaveImage can overwrite
                // it.
                bitmap.Dispose();
            }
            aviManager.Close();

            // Stopping the clocks returns the tiles to their starting place after the export.
            _cgRot.Controller.Stop();
            _cgTrX.Controller.Stop();
            _cgTrY.Controller.Stop();

            File.Delete(fname);
        }       

        /// <summary>
        /// An Image tile that carries its X and Y translation targets, set in CreatePieces and read
        /// by CreateAnimation.
        /// </summary>
        private class Piece : Image
        {
            public int DestX { get; set; }
            public int DestY { get; set; }
        }
    }
}
