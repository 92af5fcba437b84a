/*
 * Handles the WeChat official account's incoming messages for a GPS point collection workflow. It
 * turns text commands, menu clicks and location reports into calls on the shared RioSupport
 * singleton and builds the reply for each. A user starts a session for a location code with a text
 * command (gps or begin), and location events then append points to that session. Menu clicks
 * pause, resume, show, cancel or commit the session. Chart images are rendered by RioSupport to a
 * file, uploaded as temporary media, and the file is deleted before the image reply is returned;
 * every per-user lookup is keyed by the sender's FromUserName.
 */
using Rio.Domain.Models;
using Senparc.Weixin.MP;
using Senparc.Weixin.MP.Containers;
using Senparc.Weixin.MP.Entities;
using Senparc.Weixin.MP.Entities.Request;
using Senparc.Weixin.MP.Helpers;
using Senparc.Weixin.MP.MessageHandlers;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace WebHost.RioContext.MessageHandlers
{
    /// <summary>
    /// Built from the request stream and PostModel; it keeps no session state of its own, so
    /// anything that must survive between requests goes through RioSupport.RioSupportObj.
    /// </summary>
    public class CustomMessageHandler : MessageHandler<CustomMessageContext>
    {
        public CustomMessageHandler(Stream inputStream, PostModel postModel, int maxRecordCount = 0)
                    : base(inputStream, postModel, maxRecordCount)
        {
        }

        /// <summary>
        /// Reply used for message types this class does not override; it is always the same
        /// thank-you text.
        /// </summary>
        public override IResponseMessageBase DefaultResponseMessage(IRequestMessageBase requestMessage)
        {
            var responseMessage = CreateResponseMessage<ResponseMessageText>();
            responseMessage.Content = "感谢关注！";
            return responseMessage;
        }

        /// <summary>
        /// 处理文字请求
        /// </summary>
        /// <param name="requestMessage"></param>
        /// <returns></returns>
        public override IResponseMessageBase OnTextRequest(RequestMessageText requestMessage)
        {
            try
            {
                // Created up front so each text branch only fills in Content; a branch that sets
                // nothing, such as an unrecognised command word, returns this reply as created.
                var responseMessage = CreateResponseMessage<ResponseMessageText>();

                //分析指令
                if (requestMessage.Content == null)
                {
                    responseMessage.Content = "参数不合法。";
                    return responseMessage;
                }
                // Commands are comma separated with empty pieces dropped, so "gps,A1" and
                // "gps,,A1" both give ["gps", "A1"], while "gps,A1,B2" gives three pieces and is
                // rejected below; only the ASCII comma splits.
                string[] contents = requestMessage.Content.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (contents.Length > 2 || contents.Length < 1)
                {
                    responseMessage.Content = "参数不合法。";
                    return responseMessage;
                }

                // The command word is trimmed and lower-cased, so " GPS ,A1" matches. The checks
                // that follow are separate ifs rather than else-ifs, but the words differ, so at
                // most one block runs.
                if (contents[0].Trim().ToLower().CompareTo("gps") == 0)
                {
                    if (contents.Length == 1)
                    {
                        responseMessage.Content = "未指定任何位点！";
                    }
                    else
                    {
                        // The gps command only starts a session for an existing code; it never
                        // creates one.
                        LocationCode loc = LocationCode.Get(contents[1].Trim());
                        if (loc == null)
                        {
                            responseMessage.Content = "该位点不存在！";
                        }
                        else
                        {
                            // AddCurrentInfo returns false when the sender is not a registered
                            // user or already has a session, and both cases get the same
                            // already-collecting message.
                            if (RioSupport.RioSupportObj.AddCurrentInfo(requestMessage.FromUserName, loc))
                            {
                                responseMessage.Content = "开始GPS信息收集。（当前定位点：" + loc.LoactionCodeContent + "）";
                            }
                            else
                            {
                                responseMessage.Content = "无法进行该操作！正在进行GSP收集，若要重新开始，请先取消本次GPS收集！";
                            }
                        }
                    }
                }

                if (contents[0].Trim().ToLower().CompareTo("show") == 0)
                {
                    if (contents.Length == 1)
                    {
                        responseMessage.Content = "未指定任何位点！";
                    }
                    else
                    {
                        LocationCode loc = LocationCode.Get(contents[1].Trim());
                        if (loc == null)
                        {
                            responseMessage.Content = "该位点不存在！";
                        }
                        else
                        {
                            string filePath;
                            string fileName;
                            // show charts the points GPSLocation.Get returns for the code, not the
                            // sender's live session; the ShowGPS menu item charts the live session
                            // instead.
                            RioSupport.CreateImage(GPSLocation.Get(contents[1].Trim()), out filePath, out fileName);
                            // If no file was produced, control falls through the remaining checks
                            // and the text reply created at the top is returned.
                            if (filePath != null && fileName != null)
                            {
                                var msg = CreateResponseMessage<ResponseMessageImage>();
                                try
                                {
                                    // The upload needs an access token obtained from the app ID
                                    // and secret in RioRes; the returned media_id is what the
                                    // image reply points to.
                                    var uploadResult = Senparc.Weixin.MP.AdvancedAPIs.MediaApi.UploadTemporaryMedia(AccessTokenContainer.TryGetAccessToken(RioRes.appID, RioRes.appSecret), UploadMediaFileType.image, filePath, 86400000);
                                    msg.Image.MediaId = uploadResult.media_id;
                                }
                                finally
                                {
                                    // Runs whether the upload succeeded or threw, so the rendered
                                    // file does not stay in ~/img; an upload exception still
                                    // reaches the outer catch and yields the error text.
                                    FileInfo info = new FileInfo(filePath);
                                    info.Delete();
                                }
                                return msg;
                            }
                        }
                    }
                }

                // add only inserts the code; it does not start a session.
                if (contents[0].Trim().ToLower().CompareTo("add") == 0)
                {
                    if (contents.Length == 1)
                    {
                        responseMessage.Content = "未指定位点代码！";
                    }
                    else
                    {
                        LocationCode loc = LocationCode.Get(contents[1].Trim());
                        if (loc != null)
                        {
                            responseMessage.Content = "该位点代码已存在！";
                        }
                        else
                        {
                            LocationCode.Insert(contents[1].Trim());
                            responseMessage.Content = string.Format("新位点({0})创建成功！", contents[1].Trim());
                        }
                    }
                }

                if (contents[0].Trim().ToLower().CompareTo("begin") == 0)
                {
                    if (contents.Length == 1)
                    {
                        responseMessage.Content = "未指定任何位点！";
                    }
                    else
                    {
                        // Checked before the code is looked up, so a sender with a live session
                        // cannot create codes through begin.
                        if (RioSupport.RioSupportObj.IsRunning(requestMessage.FromUserName))
                        {
                            responseMessage.Content = "无法进行该操作！正在进行GSP收集，若要重新开始，请先取消本次GPS收集！";
                            return responseMessage;
                        }
                        LocationCode loc = LocationCode.Get(contents[1].Trim());
                        if (loc == null)
                        {
                            // Read back after the insert so the session holds the stored record,
                            // whose LocationCodeId AddGPSLocation copies into each point.
                            LocationCode.Insert(contents[1].Trim());
                            loc = LocationCode.Get(contents[1].Trim());
                            if (RioSupport.RioSupportObj.AddCurrentInfo(requestMessage.FromUserName, loc))
                            {
                                responseMessage.Content = "已创建新位点并开始GPS信息收集。（当前定位点：" + loc.LoactionCodeContent + "）";
                            }
                            else
                            {
                                // IsRunning was false just above, so this failure normally means
                                // the sender is not a registered user; the new code has already
                                // been inserted and is kept.
                                responseMessage.Content = "无法进行该操作。\n可能原因：没有权限。";
                            }
                        }
                        else
                        {
                            // begin refuses existing codes; those are started with the gps command
                            // instead.
                            responseMessage.Content = "该位点已经存在，无法创建新位点。请使用GPS,A1这种指令开始定位。";
                        }
                    }
                }

                if (contents[0].Trim().ToLower().CompareTo("result") == 0)
                {
                    var textMessage = CreateResponseMessage<ResponseMessageText>();
                    if (RioSupport.RioSupportObj.IsRunning(requestMessage.FromUserName))
                    {
                        StringBuilder strB = new StringBuilder();
                        // Each point is printed as LocationY then LocationX. Location events store
                        // longitude as X and latitude as Y, so Longitude 116.4 and Latitude 39.9
                        // print "39.9,116.4". With no points yet, the reply is empty text.
                        var locations = RioSupport.RioSupportObj.GetCurrInfo(requestMessage.FromUserName).GPSLocations;
                        foreach (var location in locations)
                        {
                            strB.Append(location.LocationY);
                            strB.Append(",");
                            strB.Append(location.LocationX);
                            strB.Append("\n");
                        }
                        textMessage.Content = strB.ToString();
                    }
                    else
                    {
                        textMessage.Content = "未在收集GPS信息！";
                    }
                    return textMessage;
                }
                return responseMessage;
            }
            catch (Exception ex)
            {
                // Any exception in the text branches, including a failed upload or database call,
                // is traced and answered with a generic retry message instead of propagating to
                // the framework.
                Trace.TraceError(ex.ToString());
                var exResponseMessage = CreateResponseMessage<ResponseMessageText>();
                exResponseMessage.Content = "处理请求时出错，请重试！";
                return exResponseMessage;
            }
        }

        /// <summary>
        /// 处理位置请求
        /// </summary>
        /// <param name="requestMessage"></param>
        /// <returns></returns>
        public override IResponseMessageBase OnEvent_LocationRequest(RequestMessageEvent_Location requestMessage)
        {
            // The sender's position is appended to their active session. The Boolean result is
            // ignored, so reports from unregistered users, users with no session, or paused
            // sessions are dropped without any reply.
            RioSupport.RioSupportObj.AddGPSLocation(requestMessage.FromUserName, Convert.ToDouble(requestMessage.Longitude), Convert.ToDouble(requestMessage.Latitude));

            // ResponseMessageNoResponse sends nothing back, so periodic location reports do not
            // produce chat messages.
            var responseMessage = CreateResponseMessage<ResponseMessageNoResponse>();
            return responseMessage;
        }

        /// <summary>
        /// 处理菜单点击事件
        /// </summary>
        /// <param name="requestMessage"></param>
        /// <returns></returns>
        public override IResponseMessageBase OnEvent_ClickRequest(RequestMessageEvent_Click requestMessage)
        {
            try
            {
                // The EventKey values below are the menu items' keys; an unknown key falls to the
                // generic reply after the switch.
                string eventKey = requestMessage.EventKey;
                switch (eventKey)
                {
                    case "BeginGPS":
                        {
                            var beginMsg = CreateResponseMessage<ResponseMessageText>();
                            var currInfo = RioSupport.RioSupportObj.GetCurrInfo(requestMessage.FromUserName);
                            if (currInfo != null)
                            {
                                // BeginGPS only resumes a session by clearing IsPause. It cannot
                                // start one, because that needs a location code, which only a text
                                // command carries.
                                currInfo.IsPause = false;
                                beginMsg.Content = "已开始定位，当前位点（" + currInfo.LocationCode.LoactionCodeContent + "）";
                                return beginMsg;
                            }
                            else
                            {
                                beginMsg.Content = "请通过发送指令的方式开始定位，如：GPS,A1";
                                return beginMsg;
                            }
                        }
                    case "ShowGPS":
                        {
                            if (RioSupport.RioSupportObj.IsRunning(requestMessage.FromUserName))
                            {
                                string filePath = null;
                                string fileName = null;
                                // ShowCurrentInfo charts the sender's in-memory points. If it
                                // returns false because the session disappeared between the two
                                // calls, the case breaks and the generic cannot-handle reply is
                                // sent.
                                if (RioSupport.RioSupportObj.ShowCurrentInfo(requestMessage.FromUserName, out filePath, out fileName))
                                {
                                    var msg = CreateResponseMessage<ResponseMessageImage>();
                                    try
                                    {
                                        var uploadResult = Senparc.Weixin.MP.AdvancedAPIs.MediaApi.UploadTemporaryMedia(AccessTokenContainer.TryGetAccessToken(RioRes.appID, RioRes.appSecret), UploadMediaFileType.image, filePath, 86400000);
                                        msg.Image.MediaId = uploadResult.media_id;
                                    }
                                    finally
                                    {
                                        FileInfo info = new FileInfo(filePath);
                                        info.Delete();
                                    }
                                    return msg;
                                }
                            }
                            else
                            {
                                var responseMessage = CreateResponseMessage<ResponseMessageText>();
                                responseMessage.Content = "未在收集GPS信息！";
                                return responseMessage;
                            }
                            break;
                        }
                    case "ShowTextGPS":
                        {
                            var textMessage = CreateResponseMessage<ResponseMessageText>();
                            if (RioSupport.RioSupportObj.IsRunning(requestMessage.FromUserName))
                            {
                                StringBuilder strB = new StringBuilder();
                                var locations = RioSupport.RioSupportObj.GetCurrInfo(requestMessage.FromUserName).GPSLocations;
                                foreach (var location in locations)
                                {
                                    strB.Append(location.LocationY);
                                    strB.Append(",");
                                    strB.Append(location.LocationX);
                                    strB.Append("\n");
                                }
                                textMessage.Content = strB.ToString();
                            }
                            else
                            {
                                textMessage.Content = "未在收集GPS信息！";
                            }
                            return textMessage;
                        }
                    case "CancelGPS":
                        if (RioSupport.RioSupportObj.IsRunning(requestMessage.FromUserName))
                        {
                            // CancelCurrentInfo discards the in-memory points without touching
                            // stored data. If it returns false, as for an unregistered sender, the
                            // case breaks to the generic reply.
                            if (RioSupport.RioSupportObj.CancelCurrentInfo(requestMessage.FromUserName))
                            {
                                var responseMessage = CreateResponseMessage<ResponseMessageText>();
                                responseMessage.Content = "已取消并删除本次收集的GPS信息!";
                                return responseMessage;
                            }
                        }
                        else
                        {
                            var responseMessage = CreateResponseMessage<ResponseMessageText>();
                            responseMessage.Content = "未在收集GPS信息！";
                            return responseMessage;
                        }
                        break;
                    case "CommitGPS":
                        if (RioSupport.RioSupportObj.IsRunning(requestMessage.FromUserName))
                        {
                            // CommitCurrentInfo writes the session's points to storage and ends
                            // the session. It returns false for an unregistered sender or when the
                            // session is already gone, for example after a commit from another
                            // request.
                            if (RioSupport.RioSupportObj.CommitCurrentInfo(requestMessage.FromUserName))
                            {
                                var responseMessage = CreateResponseMessage<ResponseMessageText>();
                                responseMessage.Content = "提交成功！";
                                return responseMessage;
                            }
                            else
                            {
                                var responseMessage = CreateResponseMessage<ResponseMessageText>();
                                responseMessage.Content = "提交失败！\n可能原因：已提交，无需重复提交。";
                                return responseMessage;
                            }
                        }
                        else
                        {
                            var responseMessage = CreateResponseMessage<ResponseMessageText>();
                            responseMessage.Content = "未在收集GPS信息！";
                            return responseMessage;
                        }
                    case "PauseGPS":
                        {
                            var responseMessage = CreateResponseMessage<ResponseMessageText>();
                            var currInfo = RioSupport.RioSupportObj.GetCurrInfo(requestMessage.FromUserName);
                            if (currInfo == null)
                            {
                                responseMessage.Content = "未在收集GPS信息！";
                            }
                            else
                            {
                                // While IsPause is true, AddGPSLocation refuses incoming location
                                // reports; BeginGPS clears it again.
                                currInfo.IsPause = true;
                                responseMessage.Content = "已暂停定位。";
                            }
                            return responseMessage;
                        }
                    case "TestClick":
                        {
                            var responseMessage = CreateResponseMessage<ResponseMessageText>();
                            // Fixed reply used to check that click events reach the server.
                            responseMessage.Content = "测试完成，服务器能正常响应事件。";
                            return responseMessage;
                        }
                }
                // Reached for unknown keys and for the ShowGPS and CancelGPS paths that break out
                // of the switch.
                var defResponseMessage = CreateResponseMessage<ResponseMessageText>();
                defResponseMessage.Content = "无法处理该事件，请重试！";
                return defResponseMessage;
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                var exResponseMessage = CreateResponseMessage<ResponseMessageText>();
                exResponseMessage.Content = "处理事件时出错，请重试！";
                return exResponseMessage;
            }
        }
    }
}
