// Stand-in for the WeChat SDK (Senparc.Weixin.MP): the messages, menu buttons and JS-SDK package that the web app uses.
using System.Collections.Generic;

namespace Senparc.Weixin.MP
{
    public enum UploadMediaFileType
    {
        image
    }
}

namespace Senparc.Weixin.MP.Entities.Request
{
    /// <summary>
    /// 微信服务器在Url中带来的参数
    /// </summary>
    public class PostModel
    {
        public string Signature { get; set; }
        public string Timestamp { get; set; }
        public string Nonce { get; set; }
        public string Token { get; set; }
        public string AppId { get; set; }
    }
}

namespace Senparc.Weixin.MP.Entities
{
    public interface IRequestMessageBase
    {
    }

    public interface IResponseMessageBase
    {
    }

    /// <summary>
    /// 请求消息，其它类型的消息（如关注事件）也用它
    /// </summary>
    public class RequestMessageBase : IRequestMessageBase
    {
        public string ToUserName { get; set; }
        public string FromUserName { get; set; }
        /// <summary>
        /// Unix seconds as a long in this stub; the SDK's message classes hold CreateTime as a date
        /// type.
        /// </summary>
        public long CreateTime { get; set; }
        public long MsgId { get; set; }
    }

    public class RequestMessageText : RequestMessageBase
    {
        public string Content { get; set; }
    }

    public class RequestMessageEvent_Location : RequestMessageBase
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class RequestMessageEvent_Click : RequestMessageBase
    {
        public string EventKey { get; set; }
    }

    public class ResponseMessageBase : IResponseMessageBase
    {
        public string ToUserName { get; set; }
        public string FromUserName { get; set; }
        public long CreateTime { get; set; }
    }

    public class ResponseMessageText : ResponseMessageBase
    {
        public string Content { get; set; }
    }

    public class ResponseMessageImage : ResponseMessageBase
    {
        public Image Image { get; set; } = new Image();
    }

    public class Image
    {
        public string MediaId { get; set; }
    }

    public class ResponseMessageNoResponse : ResponseMessageBase
    {
    }

    public class JsSdkUiPackage
    {
        public string AppId { get; set; }
        public string Timestamp { get; set; }
        public string NonceStr { get; set; }
        public string Signature { get; set; }
    }
}

namespace Senparc.Weixin.MP.Entities.Menu
{
    public class BaseButton
    {
        public string name { get; set; }
    }

    public class ButtonGroup
    {
        public List<BaseButton> button { get; } = new List<BaseButton>();
    }

    public class SubButton : BaseButton
    {
        public List<BaseButton> sub_button { get; } = new List<BaseButton>();
    }

    public class SingleClickButton : BaseButton
    {
        public string type { get { return "click"; } }
        public string key { get; set; }
    }

    public class SingleViewButton : BaseButton
    {
        public string type { get { return "view"; } }
        public string url { get; set; }
    }
}
