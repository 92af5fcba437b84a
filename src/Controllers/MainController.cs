/*
 * Serves a WeChat official account's callback address and its JS-SDK pages. A GET to Index checks
 * the request signature against the configured token and echoes echostr to confirm the address. A
 * POST to Index is checked the same way, and the first valid one in the process publishes the
 * custom menu. The request body then goes to CustomMessageHandler, and its reply is returned. Test
 * and GetBaseInfo build JS-SDK signatures for a page URL on the current host.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Senparc.Weixin.MP.Entities.Request;
using Senparc.Weixin.MP;
using Senparc.Weixin.MP.MvcExtension;
using WebHost.RioContext.MessageHandlers;

using Senparc.Weixin.MP.Entities;

using Senparc.Weixin.MP.Helpers;
using Senparc.Weixin.MP.Containers;


namespace WebHost.Controllers
{
    public class MainController : Controller
    {
        // GET: /Main/

        static bool isInit = false;

        /// <summary>
        /// 微信后台验证地址（使用Get），微信后台的“接口配置信息”的Url填写如：http://weixin.senparc.com/Weixin
        /// </summary>
        [HttpGet]
        [ActionName("Index")]
        public ActionResult Get(PostModel postModel, string echostr)
        {
            // The signature is computed from timestamp, nonce and token, so it matches only when
            // the caller used the same token.
            if (CheckSignature.Check(postModel.Signature, postModel.Timestamp, postModel.Nonce, RioRes.token))
            {
                return Content(echostr);//返回随机字符串则表示验证通过
            }
            else
            {
                // The signature comes from the query string, so it is HTML-encoded before being
                // echoed back.
                return Content("failed:" + System.Net.WebUtility.HtmlEncode(postModel.Signature) +
                    "。如果你在浏览器中看到这句话，说明此地址可以被作为微信公众账号后台的Url，请注意保持Token一致。");
            }
        }



        /// <summary>
        /// 微信后台验证地址（使用POST），微信后台的“接口配置信息”的Url填写如：http://weixin.senparc.com/Weixin
        /// </summary>
        [HttpPost]
        [ActionName("Index")]
        public ActionResult Post(PostModel postModel)
        {
            if (!CheckSignature.Check(postModel.Signature, postModel.Timestamp, postModel.Nonce, RioRes.token))
            {
                return Content("参数错误！");
            }

            // The menu is built here rather than at startup because its view button URL needs
            // Request.Url.Host.
            if(isInit==false)
            {
                initMenu();
                isInit = true;
            }

            // These are filled in only after the signature check and reach the handler through
            // postModel.
            postModel.Token = RioRes.token;
            postModel.AppId = RioRes.appID;

            //创建自定义MessageHandler
            var messageHandler = new CustomMessageHandler(Request.InputStream, postModel);
            //忽略重复发送的消息
            messageHandler.OmitRepeatedMessage = true;

            //执行微信处理过程
            messageHandler.Execute();
            
            //返回信息
            return new FixWeixinBugWeixinResult(messageHandler);

        }


        /// <summary>
        /// 测试
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]

        public ActionResult Test()
        {

            JsSdkUiPackage jssdkUiPackage = Senparc.Weixin.MP.Helpers.JSSDKHelper.GetJsSdkUiPackage(RioRes.appID, RioRes.appSecret,
                "http://" + Request.Url.Host + Request.RawUrl);


            return View(jssdkUiPackage);
        }

        [HttpGet]
        public JsonResult GetBaseInfo(string rawUrl)
        {
            // The client must pass this same nonce and timestamp to wx.config, or the signature
            // will not verify.
            var jsapiTicket = Senparc.Weixin.MP.Containers.JsApiTicketContainer.TryGetJsApiTicket(RioRes.appID, RioRes.appSecret);
            var nonceStr = Senparc.Weixin.MP.Helpers.JSSDKHelper.GetNoncestr();
            var timestamp = Senparc.Weixin.MP.Helpers.JSSDKHelper.GetTimestamp();
            var signature = Senparc.Weixin.MP.Helpers.JSSDKHelper.GetSignature(jsapiTicket,
                        nonceStr, timestamp, "http://"+Request.Url.Host+"/"+rawUrl);

            // AllowGet is needed because MVC refuses JSON responses to GET requests by default.
            return new JsonResult()
            {
                Data = new {appId = RioRes.appID, nonceStr = nonceStr, timestamp = timestamp, signature = signature},
                JsonRequestBehavior = JsonRequestBehavior.AllowGet
             };
        }

        private void initMenu()
        {
            Senparc.Weixin.MP.Entities.Menu.ButtonGroup bg = new Senparc.Weixin.MP.Entities.Menu.ButtonGroup();


            Senparc.Weixin.MP.Entities.Menu.SubButton SubButton1 = new Senparc.Weixin.MP.Entities.Menu.SubButton();
            SubButton1.name = "GPS收集";
            // Each key is sent back in the click event, so renaming a key changes what the
            // message-handling code receives.
            SubButton1.sub_button.Add(new Senparc.Weixin.MP.Entities.Menu.SingleClickButton() { name = "开始定位", key = "BeginGPS" });
            SubButton1.sub_button.Add(new Senparc.Weixin.MP.Entities.Menu.SingleClickButton() { name = "暂停定位", key = "PauseGPS" });
            SubButton1.sub_button.Add(new Senparc.Weixin.MP.Entities.Menu.SingleClickButton() { name = "取消本次定位", key = "CancelGPS" });
            SubButton1.sub_button.Add(new Senparc.Weixin.MP.Entities.Menu.SingleClickButton() { name = "提交本次定位", key = "CommitGPS" });
            SubButton1.sub_button.Add(new Senparc.Weixin.MP.Entities.Menu.SingleClickButton() { name = "显示文字结果", key = "ShowTextGPS" });
            



            bg.button.Add(SubButton1);

            
            

            Senparc.Weixin.MP.Entities.Menu.SubButton SubButton2 = new Senparc.Weixin.MP.Entities.Menu.SubButton();
            SubButton2.name = "测试";
            // This button opens a page on the same host that served this request.
            SubButton2.sub_button.Add(new Senparc.Weixin.MP.Entities.Menu.SingleViewButton() { name = "Web页面测试", url = "http://" + Request.Url.Host+"/index.html" });
            bg.button.Add(SubButton2);

            //调用微信API创建自定义菜单
            Senparc.Weixin.MP.CommonAPIs.CommonApi.CreateMenu(Senparc.Weixin.MP.Containers.AccessTokenContainer.TryGetAccessToken(RioRes.appID,RioRes.appSecret), bg);
        }
    }
}
