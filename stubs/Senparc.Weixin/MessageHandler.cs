// Stand-in for the WeChat SDK (Senparc.Weixin.MP and Senparc.Weixin.MP.MvcExtension): reads the platform's XML,
// hands each message to its handler, keeps each user's recent requests and writes the reply as the platform's XML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Mvc;
using System.Xml.Linq;
using Senparc.Weixin.MP.Containers;
using Senparc.Weixin.MP.Entities;
using Senparc.Weixin.MP.Entities.Request;
using Senparc.Weixin.MP.MessageHandlers;

namespace Senparc.Weixin.MP
{
    public static class CheckSignature
    {
        /// <summary>
        /// signature是否为token、timestamp、nonce排序后拼接的SHA1
        /// </summary>
        public static bool Check(string signature, string timestamp, string nonce, string token)
        {
            var parts = new[] { token, timestamp, nonce }.OrderBy(s => s, StringComparer.Ordinal);
            return signature == Sha1(string.Concat(parts));
        }

        internal static string Sha1(string text)
        {
            using (var sha1 = SHA1.Create())
            {
                return string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }
    }
}

namespace Senparc.Weixin.MP.Helpers
{
    public static class JSSDKHelper
    {
        public static string GetNoncestr()
        {
            return Guid.NewGuid().ToString("N");
        }

        public static string GetTimestamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        }

        public static string GetSignature(string ticket, string noncestr, string timestamp, string url)
        {
            return CheckSignature.Sha1("jsapi_ticket=" + ticket + "&noncestr=" + noncestr + "&timestamp=" + timestamp + "&url=" + url);
        }

        public static JsSdkUiPackage GetJsSdkUiPackage(string appId, string appSecret, string url)
        {
            string nonceStr = GetNoncestr(), timestamp = GetTimestamp();
            string ticket = JsApiTicketContainer.TryGetJsApiTicket(appId, appSecret);
            return new JsSdkUiPackage { AppId = appId, Timestamp = timestamp, NonceStr = nonceStr, Signature = GetSignature(ticket, nonceStr, timestamp, url) };
        }
    }
}

namespace Senparc.Weixin.MP.MessageHandlers
{
    /// <summary>
    /// 一个用户的上下文：最近收到的请求
    /// </summary>
    public class MessageContext<TRequest, TResponse>
    {
        public List<TRequest> RequestMessages { get; } = new List<TRequest>();
    }

    public interface IMessageHandlerDocument
    {
        XDocument ResponseDocument { get; }
    }

    public abstract class MessageHandler<TC> : IMessageHandlerDocument where TC : MessageContext<IRequestMessageBase, IResponseMessageBase>, new()
    {
        private static readonly Dictionary<string, TC> Contexts = new Dictionary<string, TC>();
        private readonly int maxRecordCount;

        public RequestMessageBase RequestMessage { get; private set; }
        public IResponseMessageBase ResponseMessage { get; private set; }
        public bool OmitRepeatedMessage { get; set; }

        protected MessageHandler(Stream inputStream, PostModel postModel, int maxRecordCount = 0)
        {
            this.maxRecordCount = maxRecordCount > 0 ? maxRecordCount : 20;
            XElement xml = XDocument.Load(inputStream).Root;
            string msgType = (string)xml.Element("MsgType"), eventType = (string)xml.Element("Event");
            // Only text, LOCATION and CLICK messages get their own request class in this stub;
            // every other message or event becomes a plain RequestMessageBase and goes to
            // DefaultResponseMessage. Senparc.Weixin.MP parses each type, such as subscribe, image
            // and voice, into its own class with its own handler.
            RequestMessage = msgType == "text" ? new RequestMessageText()
                : eventType == "LOCATION" ? new RequestMessageEvent_Location()
                : eventType == "CLICK" ? new RequestMessageEvent_Click()
                : new RequestMessageBase();
            foreach (var element in xml.Elements())
            {
                var property = RequestMessage.GetType().GetProperty(element.Name.LocalName);
                property?.SetValue(RequestMessage, Convert.ChangeType(element.Value, property.PropertyType, CultureInfo.InvariantCulture));
            }
        }

        public abstract IResponseMessageBase DefaultResponseMessage(IRequestMessageBase requestMessage);

        public virtual IResponseMessageBase OnTextRequest(RequestMessageText requestMessage)
        {
            return DefaultResponseMessage(requestMessage);
        }

        public virtual IResponseMessageBase OnEvent_LocationRequest(RequestMessageEvent_Location requestMessage)
        {
            return DefaultResponseMessage(requestMessage);
        }

        public virtual IResponseMessageBase OnEvent_ClickRequest(RequestMessageEvent_Click requestMessage)
        {
            return DefaultResponseMessage(requestMessage);
        }

        public T CreateResponseMessage<T>() where T : ResponseMessageBase, new()
        {
            return new T { ToUserName = RequestMessage.FromUserName, FromUserName = RequestMessage.ToUserName, CreateTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        }

        /// <summary>
        /// 执行：重复的消息（同一MsgId，事件则同类且同一CreateTime）不再处理，不作回复
        /// </summary>
        public void Execute()
        {
            lock (Contexts)
            {
                TC context;
                if (!Contexts.TryGetValue(RequestMessage.FromUserName ?? "", out context))
                {
                    Contexts[RequestMessage.FromUserName ?? ""] = context = new TC();
                }
                var requests = context.RequestMessages.Cast<RequestMessageBase>();
                if (OmitRepeatedMessage && requests.Any(r => RequestMessage.MsgId != 0 ? r.MsgId == RequestMessage.MsgId
                    : r.CreateTime == RequestMessage.CreateTime && r.GetType() == RequestMessage.GetType()))
                {
                    return;
                }
                context.RequestMessages.Add(RequestMessage);
                if (context.RequestMessages.Count > maxRecordCount)
                {
                    context.RequestMessages.RemoveAt(0);
                }
            }
            var text = RequestMessage as RequestMessageText;
            var location = RequestMessage as RequestMessageEvent_Location;
            var click = RequestMessage as RequestMessageEvent_Click;
            ResponseMessage = text != null ? OnTextRequest(text)
                : location != null ? OnEvent_LocationRequest(location)
                : click != null ? OnEvent_ClickRequest(click)
                : DefaultResponseMessage(RequestMessage);
        }

        /// <summary>
        /// 回复的XML，不回复时为null
        /// </summary>
        public XDocument ResponseDocument
        {
            get
            {
                var response = ResponseMessage as ResponseMessageBase;
                if (response == null || response is ResponseMessageNoResponse)
                {
                    return null;
                }
                var image = response as ResponseMessageImage;
                // This stub writes only text and image replies, whereas Senparc.Weixin.MP also
                // serialises news, music, voice and video replies.
                var xml = new XElement("xml",
                    new XElement("ToUserName", new XCData(response.ToUserName ?? "")),
                    new XElement("FromUserName", new XCData(response.FromUserName ?? "")),
                    new XElement("CreateTime", response.CreateTime),
                    new XElement("MsgType", new XCData(image != null ? "image" : "text")));
                if (image != null)
                {
                    xml.Add(new XElement("Image", new XElement("MediaId", new XCData(image.Image.MediaId ?? ""))));
                }
                else
                {
                    xml.Add(new XElement("Content", new XCData(((ResponseMessageText)response).Content ?? "")));
                }
                return new XDocument(xml);
            }
        }
    }
}

namespace Senparc.Weixin.MP.MvcExtension
{
    /// <summary>
    /// 把MessageHandler的回复写成微信的XML，不回复时为空
    /// </summary>
    public class FixWeixinBugWeixinResult : ActionResult
    {
        private readonly IMessageHandlerDocument messageHandler;

        public FixWeixinBugWeixinResult(IMessageHandlerDocument messageHandler)
        {
            this.messageHandler = messageHandler;
        }

        public override void ExecuteResult(ControllerContext context)
        {
            var document = messageHandler.ResponseDocument;
            context.HttpContext.Response.ContentType = "text/xml";
            context.HttpContext.Response.Write(document == null ? "" : document.ToString(SaveOptions.DisableFormatting));
        }
    }
}
