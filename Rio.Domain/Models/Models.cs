/*
 * Maps the three tables to classes whose static methods each run one statement through Database on
 * a fresh connection. A location code is looked up by its text content. GPS points are stored
 * against its id and are fetched or deleted by joining back on that content, so callers pass the
 * code text rather than ids.
 */
using System.Collections.Generic;
using System.Linq;

namespace Rio.Domain.Models
{
    /// <summary>
    /// 有权收集GPS信息的用户，UserName为其OpenID
    /// </summary>
    public class User
    {
        public string UserName { get; set; }

        public static List<User> GetAll()
        {
            // Reads only the name column; UserId is not loaded.
            return Database.Query("SELECT UserName FROM User", r => new User { UserName = r.GetString(0) });
        }
    }

    /// <summary>
    /// 位点
    /// </summary>
    public class LocationCode
    {
        public long LocationCodeId { get; set; }
        public string LoactionCodeContent { get; set; }

        /// <summary>
        /// The UNIQUE constraint on the content column allows at most one matching row;
        /// FirstOrDefault gives null when the code does not exist.
        /// </summary>
        public static LocationCode Get(string content)
        {
            return Database.Query("SELECT LocationCodeId, LoactionCodeContent FROM LocationCode WHERE LoactionCodeContent = @p0",
                r => new LocationCode { LocationCodeId = r.GetInt64(0), LoactionCodeContent = r.GetString(1) }, content).FirstOrDefault();
        }

        /// <summary>
        /// Inserting content that already exists violates the UNIQUE constraint, and the SQLite
        /// provider throws.
        /// </summary>
        public static void Insert(string content)
        {
            Database.Execute("INSERT INTO LocationCode (LoactionCodeContent) VALUES (@p0)", content);
        }
    }

    /// <summary>
    /// 位点的一个GPS定位点：LocationX为经度，LocationY为纬度
    /// </summary>
    public class GPSLocation
    {
        public long LocationCodeId { get; set; }
        public double LocationX { get; set; }
        public double LocationY { get; set; }

        /// <summary>
        /// 位点已保存的定位点，按保存的顺序
        /// </summary>
        public static GPSLocation[] Get(string content)
        {
            // Ordering by GPSLocationId returns points in the order they were inserted; an unknown
            // code gives an empty array.
            return Database.Query("SELECT g.LocationCodeId, g.LocationX, g.LocationY FROM GPSLocation g JOIN LocationCode c ON c.LocationCodeId = g.LocationCodeId " +
                "WHERE c.LoactionCodeContent = @p0 ORDER BY g.GPSLocationId",
                r => new GPSLocation { LocationCodeId = r.GetInt64(0), LocationX = r.GetDouble(1), LocationY = r.GetDouble(2) }, content).ToArray();
        }

        public static void Delete(string content)
        {
            // Removes only the points; the LocationCode row stays. An unknown code deletes
            // nothing.
            Database.Execute("DELETE FROM GPSLocation WHERE LocationCodeId IN (SELECT LocationCodeId FROM LocationCode WHERE LoactionCodeContent = @p0)", content);
        }
    }
}
