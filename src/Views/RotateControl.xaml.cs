/*
 * Draws a ring of 20 image segments on a canvas as a countdown of a time allowance, and turns
 * earlier segments gray as time passes. SetProgressTime stores the total seconds, the start second
 * and the step interval. It then draws once and starts a DispatcherTimer whose ticks redraw
 * through DrawProgress. UpdateProgress places every segment by rotating it about the layout centre
 * by the shared Rotation field, which drops 15 degrees per segment. When all 20 steps have
 * elapsed, the timer stops and the delegate from SetIUpdateUIState is invoked; StopConnect and
 * Canvas_Loaded reset the ring to its idle state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using Microsoft.Devices;

namespace WlanDialer.Views
{
    public partial class RotateControl : UserControl
    {

        /// <summary>
        /// Ticks every minterval seconds once SetProgressTime starts it, and each tick redraws with
        /// the expiry message enabled.
        /// </summary>
        private DispatcherTimer tmr;
        /// <summary>
        /// One image is reused for the segment that is currently counting down.
        /// </summary>
        private Image currentImage;
        /// <summary>
        /// Total allowance in seconds; starttime is in whole seconds since the Unix epoch, matching
        /// GetcurrentTimeMillis()/1000.
        /// </summary>
        private int alltime;
        private int starttime;
        private int minterval = 1; //秒
        /// <summary>
        /// Angle of the next segment; each draw resets it to 10 and subtracts 15 before placing a
        /// segment, so segments sit at -5, -20, and so on down to -290 degrees.
        /// </summary>
        private double Rotation = 10;

        /// <summary>
        /// Must be set before the countdown reaches its end, since DrawProgress invokes it then.
        /// </summary>
        private MainUIPage.UpdateStateDelegate UpdateDelegate; //更新UI状态的委托

        public RotateControl()
        {
            InitializeComponent();
            tmr = new DispatcherTimer();
            tmr.Tick += new EventHandler(OnTimerTick);
            currentImage = new Image();
            currentImage.Source = new BitmapImage(new Uri("/Resources/Icons/Other/prg_current.png", UriKind.Relative));
        }

        public void SetIUpdateUIState(MainUIPage.UpdateStateDelegate iupdate)
        {
            this.UpdateDelegate = iupdate;
        }

        //计时器的Tick事件响应函数
        private void OnTimerTick(object sender, EventArgs e)
        {
            DrawProgress(true);
        }

        //show 是否有消息提示框
        public void DrawProgress(bool isShowMsg)
        {
            // Rebuilds the whole ring on each call instead of updating segments in place.
            mCanvas.Children.Clear();
            int now = (int)(GetcurrentTimeMillis() / 1000);
            // Counts elapsed whole intervals; for example, an interval of 60 with 300 s elapsed
            // gives 5 gray segments, and the count is capped at 20.
            int index = (now - starttime) / minterval;
            Rotation = 10;
            if (index > 20)
            {
                index = 20;
            }
            for (int i = 0; i < index; i++)
            {
                Image newimage = new Image();
                newimage.Source = new BitmapImage(new Uri("/Resources/Icons/Other/prg_gray.png", UriKind.Relative));
                Rotation = Rotation - 15;
                UpdateProgress(newimage);
            }
            //已经用完
            if (index == 20)
            {
                tmr.Stop();
                UpdateDelegate.Invoke();
                if (isShowMsg)
                {
                    MessageBox.Show("您的时长卡已用完，请重新购买。");
                }
                return;
            }
            
            // The segment right after the gray ones marks the current interval.
            Rotation = Rotation - 15;
            UpdateProgress(currentImage);

            // Remaining segments are colored by seconds left; for example, alltime 1200 with 300 s
            // elapsed leaves 900 s, which is 15 minutes and so red, and 20-5-1 = 14 such segments
            // complete the ring.
            string uri = GetProgressTimeUri(alltime - (now - starttime));
            for (int i = 0; i < 20 - index - 1; i++)
            {
                Image newimage = new Image();
                newimage.Source = new BitmapImage(new Uri(uri, UriKind.Relative));
                Rotation = Rotation - 15;
                UpdateProgress(newimage);
            }

        }

        private void UpdateProgress(Image image)
        {
            // Rotates about the centre of LayoutRoot so all segments pivot around the same point.
            CompositeTransform ct = new CompositeTransform();
            ct.CenterX = LayoutRoot.Width / 2;
            ct.CenterY = LayoutRoot.Height / 2;
            ct.Rotation = Rotation;
            image.RenderTransform = ct;
            mCanvas.Children.Add(image);
        }

        void Canvas_Loaded(object sender, RoutedEventArgs e)
        {

            string url = "/Resources/Icons/Other/radar_bg.png";
            BitmapImage image = new BitmapImage(new Uri(url, UriKind.Relative));
            ImageBrush ib = new ImageBrush();
            ib.ImageSource = image;
            mCanvas.Background = ib;

            // Starts idle, with all 20 segments in the zero-time color.
            SetStartTimeProgress(0);

        }

        //获取当前UTC时间的毫秒数
        private long GetcurrentTimeMillis()
        {
            DateTime dtNow = DateTime.UtcNow;
            // Subtracts the epoch's ticks from UTC now; a tick is 100 ns, so TotalMilliseconds
            // gives milliseconds since the epoch.
            TimeSpan toNow = new TimeSpan(dtNow.Ticks - (new DateTime(1970, 1, 1, 0, 0, 0)).Ticks);
            return (long)toNow.TotalMilliseconds;
        }

        /// <summary>
        /// Picks the color for a seconds-left value: 3600 or more is blue, 1800 to 3599 yellow, 1
        /// to 1799 red and exactly 0 gray; for example, 2700 gives minute 45, which is yellow.
        /// </summary>
        private string GetProgressTimeUri(int time)
        {
            string uri = "";
            int hour = time / 60 / 60;
            int minute = time / 60;
            //当time>1个小时时
            if (hour >= 1)
            {
                uri = "/Resources/Icons/Other/prg_blue.png";
            }
            else if (minute >= 30 && minute < 60)
            {
                uri = "/Resources/Icons/Other/prg_yellow.png";
            }
            else if (minute < 30 && time > 0)
            {
                uri = "/Resources/Icons/Other/prg_red.png";
            }
            else if (time == 0)
            {
                uri = "/Resources/Icons/Other/prg_gray.png";
            }
            return uri;
        }

        //设置进度条 time:(秒) interval:间隔多少秒进度跳动
        public void SetProgressTime(int time, int interval,int _starttime)
        {
            this.alltime = time;
            this.starttime = _starttime;

            this.minterval = interval;
            // Draws at once so the ring is right before the first tick, which comes one interval
            // later.
            DrawProgress(true);
            tmr.Interval = TimeSpan.FromSeconds(interval);
            tmr.Start();
        }

        //设置初始状态的进度条 
        public void SetStartTimeProgress(int time)
        {
            mCanvas.Children.Clear(); //清空进度条
            string uri = GetProgressTimeUri(time);
            Rotation = 10;
            for (int i = 0; i < 20; i++)
            {
                Image newimage = new Image();
                newimage.Source = new BitmapImage(new Uri(uri, UriKind.Relative));
                Rotation = Rotation - 15;
                // Tag keeps the segment's angle; the countdown drawing path does not set it.
                newimage.Tag = Rotation;
                UpdateProgress(newimage);
            }
            Rotation = 10;
        }


        //停止计时器
        public void StopConnect()
        {
            tmr.Stop();
            // Redraws the ring gray and clears the timing fields, so a later SetProgressTime
            // starts fresh.
            SetStartTimeProgress(0);
            alltime = 0;
            starttime = 0;
            minterval = 1;//秒
            Rotation = 10;
        }


    }
}
