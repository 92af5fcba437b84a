// Plain stand-in for the WeChat platform's API (no network here): it issues one access token and one JS-SDK ticket
// per appId and keeps the menu (menu.json) and the uploaded media (<media_id>.<ext>) in App_Data/weixin/ of the app.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Web.Script.Serialization;
using Senparc.Weixin.MP.Entities.Menu;

namespace Senparc.Weixin.MP.Containers
{
    public static class AccessTokenContainer
    {
        private static readonly ConcurrentDictionary<string, string> Tokens = new ConcurrentDictionary<string, string>();

        public static string TryGetAccessToken(string appId, string appSecret)
        {
            return Tokens.GetOrAdd(appId, id => Guid.NewGuid().ToString("N"));
        }
    }

    public static class JsApiTicketContainer
    {
        private static readonly ConcurrentDictionary<string, string> Tickets = new ConcurrentDictionary<string, string>();

        public static string TryGetJsApiTicket(string appId, string appSecret)
        {
            return Tickets.GetOrAdd(appId, id => Guid.NewGuid().ToString("N"));
        }
    }
}

namespace Senparc.Weixin.MP.CommonAPIs
{
    public static class CommonApi
    {
        /// <summary>
        /// 平台保存菜单和素材的文件夹
        /// </summary>
        internal static string Folder
        {
            get { return Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "weixin")).FullName; }
        }

        public static void CreateMenu(string accessToken, ButtonGroup buttonData)
        {
            File.WriteAllText(Path.Combine(Folder, "menu.json"), new JavaScriptSerializer().Serialize(buttonData));
        }
    }
}

namespace Senparc.Weixin.MP.AdvancedAPIs
{
    public class UploadTemporaryMediaResult
    {
        public string media_id { get; set; }
    }

    public static class MediaApi
    {
        /// <summary>
        /// The accessToken, type and timeOut arguments are ignored here, whereas Senparc.Weixin.MP
        /// posts the file to the WeChat server, which assigns the media_id.
        /// </summary>
        public static UploadTemporaryMediaResult UploadTemporaryMedia(string accessToken, UploadMediaFileType type, string file, int timeOut)
        {
            var result = new UploadTemporaryMediaResult { media_id = Guid.NewGuid().ToString("N") };
            File.Copy(file, Path.Combine(CommonAPIs.CommonApi.Folder, result.media_id + Path.GetExtension(file)));
            return result;
        }
    }
}
