/*
 * Drives CustomMessageHandler end to end with hand-built platform XML and checks both the reply
 * text and the rows in the database. Each test first deletes test.db in the base directory, and
 * users are authorised by inserting rows straight into User. Unless a test passes explicit values,
 * every post takes a new CreateTime from the shared counter and every text a new MsgId. The
 * handler's repeat check is switched on for all posts, so it drops only the messages a test
 * repeats on purpose. Replies are read from the response document's root element.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Mono.Data.Sqlite;
using Rio.Domain.Models;
using Senparc.Weixin.MP.Entities.Request;
using WebHost.RioContext.MessageHandlers;
using Xunit;

/// <summary>
/// The platform's XML through CustomMessageHandler as MainController.Post joins it, on the tests' own database.
/// </summary>
public class CustomMessageHandlerTests
{
    /// <summary>
    /// Shared by all tests. Each Post or Text without an explicit value takes the next number, so
    /// messages not meant as repeats differ in MsgId and CreateTime.
    /// </summary>
    static long id = 1;

    public CustomMessageHandlerTests()
    {
        // Runs before each test, because xUnit creates a new instance of the class for every test.
        File.Delete(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "test.db"));
    }

    static void Authorise(string user)
    {
        // GetAll opens through Database, which runs the schema script, so the User table exists
        // before the raw insert. User offers no insert method, which is why a raw command is used.
        User.GetAll();
        using (var connection = new SqliteConnection(System.Configuration.ConfigurationManager.ConnectionStrings["Rio"].ConnectionString))
        {
            connection.Open();
            var command = new SqliteCommand("INSERT INTO User (UserName) VALUES (@user)", connection);
            command.Parameters.AddWithValue("@user", user);
            command.ExecuteNonQuery();
        }
    }

    static XElement Post(string user, string message, long createTime = 0)
    {
        // A createTime of 0 means "take the next counter value"; for example, with id at 5 the
        // message gets CreateTime 6.
        string xml = "<xml><ToUserName><![CDATA[gh_rio]]></ToUserName><FromUserName><![CDATA[" + user + "]]></FromUserName><CreateTime>"
            + (createTime == 0 ? ++id : createTime) + "</CreateTime>" + message + "</xml>";
        var messageHandler = new CustomMessageHandler(new MemoryStream(Encoding.UTF8.GetBytes(xml)), new PostModel { Token = "rio" });
        // Enables the repeat check in Execute, so the second of two posts with the same MsgId is
        // dropped.
        messageHandler.OmitRepeatedMessage = true;
        messageHandler.Execute();
        // Null when the handler's response is ResponseMessageNoResponse or is not a
        // ResponseMessageBase.
        return messageHandler.ResponseDocument?.Root;
    }

    static string Text(string user, string content, long msgId = 0)
    {
        // For example, Text(user, "hello", 42) sends MsgId 42 with a fresh CreateTime. A missing
        // reply maps to null and an empty Content to "".
        var reply = Post(user, "<MsgType>text</MsgType><Content><![CDATA[" + content + "]]></Content><MsgId>" + (msgId == 0 ? ++id : msgId) + "</MsgId>");
        return reply == null ? null : (string)reply.Element("Content");
    }

    static string Click(string user, string key)
    {
        // Takes Element of the reply directly, so a click that gets no reply document throws here
        // instead of returning null.
        return (string)Post(user, "<MsgType>event</MsgType><Event>CLICK</Event><EventKey>" + key + "</EventKey>").Element("Content");
    }

    /// <summary>
    /// The handler's constructor converts the values with the invariant culture, so "31.2" parses
    /// as 31.2 on any machine.
    /// </summary>
    static XElement Location(string user, string latitude, string longitude)
    {
        return Post(user, "<MsgType>event</MsgType><Event>LOCATION</Event><Latitude>" + latitude + "</Latitude><Longitude>" + longitude + "</Longitude>");
    }

    [Fact]
    public void OtherMessages_ClicksAndBadText()
    {
        Assert.Equal("感谢关注！", (string)Post("guest", "<MsgType>event</MsgType><Event>subscribe</Event>").Element("Content"));
        Assert.Equal("测试完成，服务器能正常响应事件。", Click("guest", "TestClick"));
        Assert.Equal("无法处理该事件，请重试！", Click("guest", "Nothing"));
        Assert.Equal("参数不合法。", Text("guest", "a,b,c"));
    }

    [Fact]
    public void RepeatedMessage_GetsNoReply()
    {
        // The first text with MsgId 42 gets a reply with empty Content. The second text with the
        // same MsgId is dropped by the repeat check and yields no document, hence null.
        Assert.Equal("", Text("repeater", "hello", 42));
        Assert.Null(Text("repeater", "hello", 42));
    }

    [Fact]
    public void AddAndBegin_CreateCodes()
    {
        Authorise("adder");
        Assert.Equal("新位点(A1)创建成功！", Text("adder", "add,A1"));
        Assert.Equal("该位点代码已存在！", Text("adder", "add,A1"));
        Assert.Equal("未指定位点代码！", Text("adder", "add"));
        Assert.Equal("该位点已经存在，无法创建新位点。请使用GPS,A1这种指令开始定位。", Text("adder", "begin,A1"));
        // The second begin uses a code that does not exist yet, so the reply reports a new code,
        // and the LocationCode row is then checked in the database.
        Assert.Equal("已创建新位点并开始GPS信息收集。（当前定位点：B2）", Text("adder", "begin,B2"));
        Assert.NotNull(LocationCode.Get("B2"));
    }

    [Fact]
    public void Gps_StartsOnlyForAuthorisedUsersOnExistingCodes()
    {
        Authorise("collector");
        LocationCode.Insert("A1");
        Assert.Equal("该位点不存在！", Text("collector", "gps,ZZ"));
        Assert.Equal("未指定任何位点！", Text("collector", "gps"));
        // Refused because "stranger" was never inserted into User.
        Assert.StartsWith("无法进行该操作！", Text("stranger", "gps,A1"));
        Location("stranger", "31.2", "121.5");
        Assert.Equal("未在收集GPS信息！", Text("stranger", "result"));
        Assert.Equal("开始GPS信息收集。（当前定位点：A1）", Text("collector", "gps,A1"));
        // A second gps request from the same user while a collection is running is refused.
        Assert.StartsWith("无法进行该操作！", Text("collector", "gps,A1"));
    }

    [Fact]
    public void Collections_OfManyUsersAtOnce_AreAllKept()
    {
        var users = Enumerable.Range(0, 300).Select(i => "many" + i).ToArray();
        foreach (var user in users) Authorise(user);
        LocationCode.Insert("A1");
        // Starts collections for 300 users in parallel. The next line checks that each user then
        // has a running collection with no points, which prints as "".
        Parallel.ForEach(users, user => Text(user, "gps,A1"));
        Assert.All(users, user => Assert.Equal("", Text(user, "result")));
        // Cancels all 300 collections in parallel; the next line checks that none is still
        // running.
        Parallel.ForEach(users, user => Click(user, "CancelGPS"));
        Assert.All(users, user => Assert.Equal("未在收集GPS信息！", Text(user, "result")));
    }

    [Fact]
    public void Locations_AreCollectedUnlessPaused()
    {
        Authorise("walker");
        LocationCode.Insert("A1");
        Text("walker", "gps,A1");
        // A location event received during collection gets no reply document.
        Assert.Null(Location("walker", "31.2", "121.5"));
        Assert.Equal("已暂停定位。", Click("walker", "PauseGPS"));
        // Sent while paused, so this point is missing from the result below.
        Location("walker", "40", "100");
        Assert.Equal("已开始定位，当前位点（A1）", Click("walker", "BeginGPS"));
        Location("walker", "31.3", "121.6");
        // Each point prints as latitude,longitude on its own line, in the order received.
        Assert.Equal("31.2,121.5\n31.3,121.6\n", Text("walker", "result"));
        Assert.Equal("31.2,121.5\n31.3,121.6\n", Click("walker", "ShowTextGPS"));
    }

    [Fact]
    public void Commit_ReplacesTheSavedPoints_CancelSavesNothing()
    {
        Authorise("saver");
        Text("saver", "begin,C3");
        Location("saver", "1", "2");
        Assert.Equal("提交成功！", Click("saver", "CommitGPS"));
        Text("saver", "gps,C3");
        Location("saver", "31.2", "121.5");
        Location("saver", "31.3", "121.6");
        Click("saver", "CommitGPS");
        // Points are stored with LocationX as longitude and LocationY as latitude. Only the two
        // points from the second commit remain, not the (1, 2) point committed first, so a commit
        // replaces the points already saved.
        Assert.Equal(new[] { "121.5,31.2", "121.6,31.3" }, GPSLocation.Get("C3").Select(p => p.LocationX + "," + p.LocationY));
        Assert.Equal("未在收集GPS信息！", Click("saver", "CommitGPS"));

        Text("saver", "gps,C3");
        Location("saver", "5", "5");
        Assert.Equal("已取消并删除本次收集的GPS信息!", Click("saver", "CancelGPS"));
        Assert.Equal("未在收集GPS信息！", Text("saver", "result"));
        // Still the two committed points, so cancelling saved nothing.
        Assert.Equal(2, GPSLocation.Get("C3").Length);
    }

    [Fact]
    public void Show_NeedsAnExistingCodeOrARunningCollection()
    {
        Assert.Equal("该位点不存在！", Text("viewer", "show,ZZ"));
        Assert.Equal("未指定任何位点！", Text("viewer", "show"));
        Assert.Equal("未在收集GPS信息！", Click("viewer", "ShowGPS"));
    }
}
