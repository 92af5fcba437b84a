/*
 * Calls MainController's actions directly, using hand-made signatures and a fake HTTP context
 * whose request URL is fixed. Expected signatures are computed independently here as SHA-1
 * lowercase hex, then compared with what the controller returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Senparc.Weixin.MP.Entities.Request;
using WebHost.Controllers;
using Xunit;

public class MainControllerTests
{
    static string Sha1(string text)
    {
        return string.Concat(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
    }

    class Request : HttpRequestBase
    {
        /// <summary>
        /// Every other HttpRequestBase member keeps the base behaviour and throws
        /// NotImplementedException.
        /// </summary>
        public override Uri Url { get { return new Uri("http://127.0.0.1/Main/GetBaseInfo"); } }
    }

    class Context : HttpContextBase
    {
        public override HttpRequestBase Request { get { return new Request(); } }
    }

    [Fact]
    public void Get_AnswersEchostrOnlyToTheTokensSignature()
    {
        // The parts are joined as timestamp, nonce, token, which is their ordinal sort order
        // ("1234" < "nonce" < "rio"), matching Check's sorting. The signature therefore matches
        // only if the configured token is "rio".
        var right = new PostModel { Signature = Sha1("1234" + "nonce" + "rio"), Timestamp = "1234", Nonce = "nonce" };
        var wrong = new PostModel { Signature = "<bad>", Timestamp = "1234", Nonce = "nonce" };

        Assert.Equal("hello", ((ContentResult)new MainController().Get(right, "hello")).Content);
        // The rejected signature is echoed HTML-encoded, so "<bad>" appears as "&lt;bad&gt;".
        Assert.StartsWith("failed:&lt;bad&gt;。", ((ContentResult)new MainController().Get(wrong, "hello")).Content);
    }

    [Fact]
    public void Post_WithAWrongSignature_BuildsNoMenu()
    {
        var menu = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "weixin", "menu.json");
        File.Delete(menu);
        var controller = new MainController();
        controller.ControllerContext = new ControllerContext(new Context(), new RouteData(), controller);

        // The wrong signature must be answered before any menu is written, so menu.json, deleted
        // above, must still be absent.
        Assert.Equal("参数错误！", ((ContentResult)controller.Post(new PostModel { Signature = "bad", Timestamp = "1234", Nonce = "nonce" })).Content);
        Assert.False(File.Exists(menu));
    }

    [Fact]
    public void GetBaseInfo_SignsTheRawUrlWithTheTicket()
    {
        var controller = new MainController();
        controller.ControllerContext = new ControllerContext(new Context(), new RouteData(), controller);
        var data = controller.GetBaseInfo("index.html").Data;
        Func<string, string> info = name => (string)data.GetType().GetProperty(name).GetValue(data);

        Assert.Equal("wxtest", info("appId"));
        // The JS-SDK ticket itself must not be returned to the page.
        Assert.Null(data.GetType().GetProperty("jsapiTicket"));
        Assert.Equal(Sha1("jsapi_ticket=" + Senparc.Weixin.MP.Containers.JsApiTicketContainer.TryGetJsApiTicket("wxtest", null) + "&noncestr=" + info("nonceStr") + "&timestamp=" + info("timestamp") + "&url=http://127.0.0.1/index.html"), info("signature"));
    }
}
