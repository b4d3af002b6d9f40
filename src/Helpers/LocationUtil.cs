/*
 * Tracks the device position with one lazily created GeoCoordinateWatcher and keeps the latest fix
 * in MyLocation. WhereAmI creates and wires the watcher on its first call and starts it on every
 * call. PositionChanged then overwrites the stored coordinate, so MyLocation stays null until the
 * first position event arrives.
 */
using System;
using System.Device.Location;


namespace WlanDialer.Helpers
{
    public class LocationUtil
    {
        private GeoCoordinateWatcher watcher;


        private GeoCoordinate mylocation;

        public GeoCoordinate MyLocation
        {
            get { return mylocation; }
        }

        /// <summary>
        /// The watcher and its handlers are created only on the first call, so later calls restart
        /// the same watcher without attaching the handlers twice. Exceptions from creation or Start
        /// are ignored.
        /// </summary>
        public void WhereAmI()
        {
            try
            {
                if (watcher == null)
                {
                    watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.Default);

                    // A position event is raised only after the device moves at least 20 meters
                    // from the last reported position.
                    watcher.MovementThreshold = 20;
                    watcher.StatusChanged += watcher_StatusChanged;
                    watcher.PositionChanged += watcher_PositionChanged;
                }

                watcher.Start();
            }
            catch (Exception e)
            {
            }
        }

        void watcher_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            // Each reported fix replaces the previous one.
            mylocation = e.Position.Location;
        }


        void watcher_StatusChanged(object sender, GeoPositionStatusChangedEventArgs e)
        {
            switch (e.Status)
            {
                // Ready only writes the permission state to debug output, and the other statuses
                // take no action.
                case GeoPositionStatus.Ready:
                    //尚未让用户知道这个程序需要用他们的定位服务。 
                    // 尝试访问 Location 属性，应用程序将提示设备用户允许定位服务使用。 
                    // 如果设备用户尝试访问 Location 属性，用户界面的应用程序提示设备用户允许它使用定位服务。  
                    // 如果设备用户允许服务，GeoPositionStatus 变为 Initializing。 
                    // 如果设备用户拒绝使用定位服务，Locationstatus 停留在就绪状态。  
                    // Permission 属性将反馈任何设备用户拒绝定位服务。
                    System.Diagnostics.Debug.WriteLine(watcher.Permission.ToString());
                    break;
                case GeoPositionStatus.Initializing:
                    // 获得良好定位的开始。 设备试图用 GPS与移动网络和任何无线网，计算这个位置。 
                    break;
                case GeoPositionStatus.Disabled:
                case GeoPositionStatus.NoData:
                    break;
            }
        }
    }
}
