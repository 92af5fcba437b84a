/*
 * Stores a batch of GPS points under a location code inside one transaction.
 */
using Rio.Domain.Models;
using System.Collections.Generic;

namespace Rio.Domain.Services
{
    public class GPSLocationService
    {
        /// <summary>
        /// 把定位点保存到位点之下
        /// </summary>
        public static void SaveLocations(string content, List<GPSLocation> locations)
        {
            // Each insert looks up the code's id by its content, so for an unknown code every
            // insert adds zero rows without error. The commit makes all points visible together;
            // an exception before it leaves none saved.
            using (var connection = Database.Open())
            using (var transaction = connection.BeginTransaction())
            {
                foreach (var location in locations)
                {
                    Database.Execute(connection, "INSERT INTO GPSLocation (LocationCodeId, LocationX, LocationY) " +
                        "SELECT LocationCodeId, @p1, @p2 FROM LocationCode WHERE LoactionCodeContent = @p0", content, location.LocationX, location.LocationY);
                }
                transaction.Commit();
            }
        }
    }
}
