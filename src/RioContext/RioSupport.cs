/*
 * Keeps every user's in-progress GPS collection session in memory in one process-wide instance and
 * renders point lists as chart images. AddCurrentInfo creates a session and AddGPSLocation fills
 * it. CommitCurrentInfo ends it by persisting the points, while CancelCurrentInfo drops them; each
 * user has at most one session. The public instance methods are marked Synchronized, so their
 * reads and changes of the session list are serialised on the instance, and uncommitted sessions
 * exist only in that list.
 */
using Rio.Domain.Models;
using Rio.Domain.Services;
using Spire.Xls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web;

namespace WebHost.RioContext
{
    public class RioSupport
    {
        /// <summary>
        /// Created eagerly when the type is first used; the null check in the getter is a second
        /// guard.
        /// </summary>
        private static RioSupport _rioSupport = new RioSupport();

        public static RioSupport RioSupportObj
        {
            get
            {
                if (_rioSupport == null) { _rioSupport = new RioSupport(); }
                return _rioSupport;
            }
        }

        /// <summary>
        /// One user's session: the location code being collected, the points received so far, and
        /// whether new points are currently refused.
        /// </summary>
        public class CurrentInfo
        {
            public string UserId { get; set; }
            public LocationCode LocationCode { get; set; }
            public List<GPSLocation> GPSLocations { get; set; }
            public bool IsPause { get; set; }
        }

        private List<CurrentInfo> CurrentInfos { get; set; }

        private RioSupport() { CurrentInfos = new List<CurrentInfo>(); }

        /// <summary>
        /// Loads every user and checks whether the id equals some UserName with a case-sensitive
        /// comparison, so each call reads the whole user list.
        /// </summary>
        private bool ValidateUser(string userId)
        {
            string[] users = User.GetAll().Select(user => user.UserName).ToArray();
            return users.Contains(userId);
        }

        /// <summary>
        /// Synchronized on an instance method locks the instance. The existing-session check and
        /// the Add therefore happen together, and two concurrent requests from one user cannot both
        /// create a session.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool AddCurrentInfo(string userId, LocationCode locCode)
        {
            if (!ValidateUser(userId))
            {
                return false;
            }
            CurrentInfo currInfo = CurrentInfos.Where(ci => ci.UserId.CompareTo(userId) == 0).FirstOrDefault();
            if (currInfo != null)
            {
                return false;
            }
            CurrentInfos.Add(new CurrentInfo()
            {
                UserId = userId,
                LocationCode = locCode,
                GPSLocations = new List<GPSLocation>(),
                IsPause = false
            });
            return true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool CommitCurrentInfo(string userId)
        {
            if (!ValidateUser(userId))
            {
                return false;
            }
            CurrentInfo commitInfo = CurrentInfos.Where(ci => ci.UserId.CompareTo(userId) == 0).FirstOrDefault();
            if (commitInfo == null)
            {
                return false;
            }
            // GPSLocation.Delete is called with the code text before SaveLocations, and the
            // session is removed only after both return; if either throws, the session stays in
            // the list.
            GPSLocation.Delete(commitInfo.LocationCode.LoactionCodeContent);
            GPSLocationService.SaveLocations(commitInfo.LocationCode.LoactionCodeContent, commitInfo.GPSLocations);
            CurrentInfos.Remove(commitInfo);
            return true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool ShowCurrentInfo(string userId, out string path, out string fileName)
        {
            // Unlike the other mutating calls, this does not validate the user; it only needs a
            // session.
            CurrentInfo showInfo = CurrentInfos.Where(ci => ci.UserId.CompareTo(userId) == 0).FirstOrDefault();
            if (showInfo == null)
            {
                path = null;
                fileName = null;
                return false;
            }
            CreateImage(showInfo.GPSLocations.ToArray(), out path, out fileName);
            return true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool CancelCurrentInfo(string userId)
        {
            if (!ValidateUser(userId))
            {
                return false;
            }
            CurrentInfo cancelInfo = CurrentInfos.Where(ci => ci.UserId.CompareTo(userId) == 0).FirstOrDefault();
            if (cancelInfo == null)
            {
                return false;
            }
            CurrentInfos.Remove(cancelInfo);
            return true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool AddGPSLocation(string userId, double locX, double locY)
        {
            if (!ValidateUser(userId))
            {
                return false;
            }
            CurrentInfo info = CurrentInfos.Where(ci => ci.UserId.CompareTo(userId) == 0).FirstOrDefault();
            if (info == null || info.IsPause)
            {
                return false;
            }
            // Each point is stamped with the session's LocationCodeId; the location handler passes
            // longitude as locX and latitude as locY.
            GPSLocation location = new GPSLocation() { LocationCodeId = info.LocationCode.LocationCodeId, LocationX = locX, LocationY = locY };
            info.GPSLocations.Add(location);
            return true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool IsRunning(string userId)
        {
            return CurrentInfos.Exists(temp => temp.UserId == userId);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CurrentInfo GetCurrInfo(string userId)
        {
            return CurrentInfos.Find(curr => curr.UserId == userId);
        }

        /// <summary>
        /// Static and not synchronised. It writes X to column A and Y to column B from row 1, so
        /// three points fill A1:A3 and B1:B3. It then draws them as a scatter chart and saves the
        /// sheet's first chart as a file that the caller must delete.
        /// </summary>
        public static void CreateImage(GPSLocation[] locations, out string filePath, out string fileName)
        {
            Workbook wbook = new Workbook();
            var wsheet = wbook.Worksheets[0];

            for (int i = 1; i <= locations.Length; i++)
            {
                wsheet.Range["A" + i].NumberValue = locations[i - 1].LocationX;
                wsheet.Range["B" + i].NumberValue = locations[i - 1].LocationY;
            }


            var chart = wsheet.Charts.Add();
            chart.ChartType = Spire.Xls.ExcelChartType.ScatterMarkers;


            // With no points, the chart is left without a data range.
            if (locations.Length != 0)
            {
                chart.DataRange = wsheet.Range["B1:B" + locations.Length];
                chart.SeriesDataFromRange = false;
                var serie1 = chart.Series[0];
                serie1.Name = "GPS定位点";
                serie1.CategoryLabels = wsheet.Range["A1:A" + locations.Length];
                serie1.Values = wsheet.Range["B1:B" + locations.Length];
            }

            System.Drawing.Image chartImage = wbook.SaveChartAsImage(wsheet)[0];
            System.Drawing.Bitmap bit = new System.Drawing.Bitmap(chartImage);
            chartImage.Dispose();
            System.Drawing.Bitmap newbit = new System.Drawing.Bitmap(bit);
            bit.Dispose();

            fileName = "img_" + Guid.NewGuid().ToString() + ".jpg";
            // MapPath needs HttpContext.Current, so this works only on a thread handling a web
            // request; the GUID keeps concurrent renders from sharing a file name.
            filePath = HttpContext.Current.Request.MapPath("~/img/" + fileName);
            newbit.Save(filePath);
            newbit.Dispose();
        }

    }
}
