/*
 * Each setting is read once, when the class is first used; a missing key leaves its field null.
 */
using System.Configuration;

namespace WebHost
{
    /// <summary>
    /// 公众号的设置，取自Web.config的appSettings
    /// </summary>
    public static class RioRes
    {
        public static readonly string token = ConfigurationManager.AppSettings["token"];
        public static readonly string appID = ConfigurationManager.AppSettings["appID"];
        public static readonly string appSecret = ConfigurationManager.AppSettings["appSecret"];
    }
}
