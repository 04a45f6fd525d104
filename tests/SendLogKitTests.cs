/*
 * Tests SendLogKit end to end against a local HTTP receiver standing in for the log server. The
 * static constructor starts that receiver on a free loopback port, with a background thread that
 * queues every request's X-App, X-Env and X-Device headers and body as a Post. Each test calls
 * Initialize with the receiver's URL, adds a tag setting, posts, and then Received polls the
 * shared queue. The queue is never emptied, so results from earlier tests stay in it and are told
 * apart only by tag.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using brameren.SendLog;
using UnityEngine;
using Xunit;

// SendLogKit holds static state, so every test stays in this one class, which xunit runs one test
// at a time, each with a tag pattern of its own. The native stand-in posts to the receiver below.
public class SendLogKitTests
{
    /// <summary>
    /// A record compares by value, so Assert.Equal can check all four fields of a post at once.
    /// </summary>
    record Post(string App, string Env, string Device, string Body);

    static readonly ConcurrentQueue<Post> Posts = new ConcurrentQueue<Post>();
    static readonly string Url;

    static SendLogKitTests()
    {
        // Port 0 makes the system choose a free port. The probe reads that port and then stops,
        // which frees the port for the HttpListener to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/logs/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                // GetContext blocks until a request arrives. Because the thread is a background
                // thread, this endless loop does not keep the test process alive.
                var context = listener.GetContext();
                var headers = context.Request.Headers;
                Posts.Enqueue(new Post(headers["X-App"], headers["X-Env"], headers["X-Device"], new StreamReader(context.Request.InputStream).ReadToEnd()));
                // Closing the response ends the request, so the kit's post completes.
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// The platform is set before SendLogKit.Initialize because the tests expect the chosen sender
    /// to follow it: SendLogAndroid on Android and SendLogIOS on IPhonePlayer.
    /// </summary>
    static void Initialize(RuntimePlatform platform = RuntimePlatform.Android)
    {
        Application.platform = platform;
        SendLogKit.Initialize("app", "env", "device-1", Url);
    }

    // Initialize, then a setting for the pattern that sends each post at once, whatever its level.
    static void InitializeSendingAtOnce(string tagPattern, RuntimePlatform platform = RuntimePlatform.Android)
    {
        Initialize(platform);
        SendLogKit.AddTagSetting(tagPattern, 1, 0.1, 3, LOGLEVEL.DEBUG);
    }

    // The first post whose lines carry the tag, waited for up to 15 s.
    static Post Received(string tag)
    {
        for (var waited = 0; waited < 15000; waited += 50)
        {
            // Each body line has the form level, tab, tag, tab, key|value. Wrapping the tag in
            // tabs keeps "job1.x" from matching a tag such as "job11.x".
            var post = Posts.FirstOrDefault(p => p.Body.Contains("\t" + tag + "\t"));
            if (post != null)
                return post;
            Thread.Sleep(50);
        }
        // The loop polls 300 times at 50 ms each before giving up.
        throw new TimeoutException("nothing arrived for " + tag);
    }

    [Fact]
    public void PostLogOfKeyAndMessageArrivesEncodedWithInitializeValuesOnAndroid()
    {
        InitializeSendingAtOnce("job1.*");
        SendLogKit.PostLog("a|b", "x\ny", "job1.x", LOGLEVEL.ERROR);
        Assert.IsType<SendLogAndroid>(SendLogKit.sendLog);
        // Level ERROR is written as 3. The pipe in the key becomes "_", and the newline in the
        // message becomes a space.
        Assert.Equal(new Post("app", "env", "device-1", "3\tjob1.x\ta_b|x y\n"), Received("job1.x"));
    }

    [Fact]
    public void PostLogReachesTheServerOnIPhonePlayer()
    {
        InitializeSendingAtOnce("job2.*", RuntimePlatform.IPhonePlayer);
        SendLogKit.PostLog("k", "v", "job2.x", LOGLEVEL.INFO);
        Assert.IsType<SendLogIOS>(SendLogKit.sendLog);
        Assert.Equal(new Post("app", "env", "device-1", "1\tjob2.x\tk|v\n"), Received("job2.x"));
    }

    [Fact]
    public void PostLogOfMessageAloneArrivesUnderTheKeyMessage()
    {
        InitializeSendingAtOnce("job3.*");
        SendLogKit.PostLog("hello", "job3.x", LOGLEVEL.WARNING);
        Assert.Equal("2\tjob3.x\tmessage|hello\n", Received("job3.x").Body);
    }

    [Fact]
    public void PostLogOfLogDataArrivesAsOneLinePerPairInOnePost()
    {
        InitializeSendingAtOnce("job4.*");
        SendLogKit.PostLog(new LogData { { "hp", "0" }, { "cause", "fell|off" } }, "job4.x", LOGLEVEL.INFO);
        // Only the key is escaped. The pipe inside the value "fell|off" reaches the server
        // unchanged.
        Assert.Equal("1\tjob4.x\thp|0\n1\tjob4.x\tcause|fell|off\n", Received("job4.x").Body);
    }

    [Fact]
    public void AddTagSettingDropsPostsBelowItsThresholdAndSendsAFullBufferTogether()
    {
        Initialize();
        // With a threshold of WARNING, the INFO post is dropped. The two WARNING posts fill a
        // buffer of 2 and go out as one body, well before the 60 interval would pass.
        SendLogKit.AddTagSetting("job5.*", 2, 60, 3, LOGLEVEL.WARNING);
        SendLogKit.PostLog("below", "job5.x", LOGLEVEL.INFO);
        SendLogKit.PostLog("first", "job5.x", LOGLEVEL.WARNING);
        SendLogKit.PostLog("second", "job5.x", LOGLEVEL.WARNING);
        Assert.Equal("2\tjob5.x\tmessage|first\n2\tjob5.x\tmessage|second\n", Received("job5.x").Body);
    }

    [Fact]
    public void AddTagSettingOfPatternAloneSendsUnderItsDefaults()
    {
        Initialize();
        SendLogKit.AddTagSetting("job6.*");
        SendLogKit.PostLog("debug", "job6.x", LOGLEVEL.DEBUG);
        // Under the defaults, a DEBUG post still arrives, written with level 0.
        Assert.Equal("0\tjob6.x\tmessage|debug\n", Received("job6.x").Body);
    }

    [Fact]
    public void SetDeviceIDChangesTheDeviceOfLaterPosts()
    {
        InitializeSendingAtOnce("job7.*");
        SendLogKit.SetDeviceID("device-7");
        SendLogKit.PostLog("after", "job7.x", LOGLEVEL.INFO);
        Assert.Equal("device-7", Received("job7.x").Device);
    }

    [Fact]
    public void SetLogLevelThresholdDropsPostsBelowTheNewThreshold()
    {
        InitializeSendingAtOnce("job8.*");
        SendLogKit.SetLogLevelThreshold("job8.*", (int)LOGLEVEL.ERROR);
        SendLogKit.PostLog("below", "job8.x", LOGLEVEL.WARNING);
        SendLogKit.PostLog("at", "job8.x", LOGLEVEL.ERROR);
        Assert.Equal("3\tjob8.x\tmessage|at\n", Received("job8.x").Body);
    }

    [Fact]
    public void LogClearDropsWhatIsBufferedButNotLaterPosts()
    {
        Initialize();
        SendLogKit.AddTagSetting("job9.*", 2, 60, 3, LOGLEVEL.DEBUG);
        SendLogKit.PostLog("cleared", "job9.x", LOGLEVEL.INFO);
        SendLogKit.LogClear();
        SendLogKit.PostLog("kept", "job9.x", LOGLEVEL.INFO);
        SendLogKit.PostLog("kept too", "job9.x", LOGLEVEL.INFO);
        // The post buffered before LogClear never arrives. The two posts made after it fill the
        // buffer and are sent together.
        Assert.Equal("1\tjob9.x\tmessage|kept\n1\tjob9.x\tmessage|kept too\n", Received("job9.x").Body);
    }

    [Fact]
    public void OnAnUnsupportedPlatformNothingIsSetUpAndEveryCallLogsSendLogNull()
    {
        // Earlier tests leave a sender in place, so it is reset here. Initializing on LinuxEditor
        // then leaves it null, as the test asserts.
        SendLogKit.sendLog = null;
        Initialize(RuntimePlatform.LinuxEditor);
        var error = new StringWriter();
        var standardError = Console.Error;
        Console.SetError(error);
        try
        {
            SendLogKit.AddTagSetting("job10.*");
            SendLogKit.AddTagSetting("job10.*", 1, 0.1, 3, LOGLEVEL.DEBUG);
            SendLogKit.PostLog("k", "v", "job10.x", LOGLEVEL.ERROR);
            SendLogKit.PostLog("m", "job10.x", LOGLEVEL.ERROR);
            SendLogKit.PostLog(new LogData { { "k", "v" } }, "job10.x", LOGLEVEL.ERROR);
            SendLogKit.SetDeviceID("device-10");
            SendLogKit.SetLogLevelThreshold("job10.*", 0);
            SendLogKit.LogClear();
        }
        finally
        {
            Console.SetError(standardError);
        }
        Assert.Null(SendLogKit.sendLog);
        // The eight calls above must each write one line starting with "SendLog null".
        // Debug.LogError writes to Console.Error, which this test has redirected to the
        // StringWriter.
        Assert.Equal(8, error.ToString().Split('\n').Count(line => line.StartsWith("SendLog null")));
    }

    [Fact]
    public void PostLogWithANullKeyOrMessageThrowsBeforeSending()
    {
        InitializeSendingAtOnce("job11.*");
        // A null key or message throws. The later post of "k|sent" being the first body that
        // arrives for this tag shows nothing from the failed calls was sent.
        Assert.Throws<NullReferenceException>(() => SendLogKit.PostLog(null, "v", "job11.x", LOGLEVEL.INFO));
        Assert.Throws<NullReferenceException>(() => SendLogKit.PostLog("k", null, "job11.x", LOGLEVEL.INFO));
        SendLogKit.PostLog("k", "sent", "job11.x", LOGLEVEL.INFO);
        Assert.Equal("1\tjob11.x\tk|sent\n", Received("job11.x").Body);
    }
}
