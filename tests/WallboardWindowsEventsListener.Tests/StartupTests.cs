/*
 * Tests that Startup reports to its callback and posts form data to a server URL when session
 * events fire. Start opens an HttpListener on a free loopback port, then passes Startup a
 * recording callback, that server's URL and the form fields. Posted captures one request while a
 * handler runs. Each test needs Start first, and Dispose closes the listener.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Win32;
using windowsEventsListener;
using Xunit;

public class StartupTests : IDisposable
{
    /// <summary>
    /// Holds what Startup passes to the callback, in call order; index 0 is the start message.
    /// </summary>
    readonly List<object> sentToNode = new List<object>();
    readonly HttpListener server = new HttpListener();

    object Start()
    {
        // Port 0 makes the OS choose a free port; it is released so HttpListener can bind that
        // number.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
        port.Stop();
        server.Prefixes.Add(url);
        server.Start();
        IDictionary<string, object> input = new ExpandoObject();
        // Returning 7 lets the first test check that Invoke passes the callback's answer back.
        input["callBackToNode"] = (Func<object, Task<object>>)(data => { sentToNode.Add(data); return Task.FromResult<object>(7); });
        input["serverUrl"] = url + "listener.php";
        input["postData"] = new Dictionary<string, object> { { "p_user", "ann" }, { "p_user_status", 1 }, { "p_note", null } };
        return new Startup().Invoke(input).Result;
    }

    string Posted(Action windowsEvent)
    {
        // Waiting for a request before the event fires lets the POST be accepted; Result then
        // blocks until one request arrives.
        var body = Task.Run(() =>
        {
            var context = server.GetContext();
            using (context.Response)
                return context.Request.HttpMethod + " " + new StreamReader(context.Request.InputStream).ReadToEnd();
        });
        windowsEvent();
        return body.Result;
    }

    public void Dispose() => server.Close();

    [Fact]
    public void StartCallsNodeBackAndReturnsItsAnswer()
    {
        Assert.Equal(7, Start());
        Assert.Equal("{ message = windowsEventsListener }", Assert.Single(sentToNode).ToString());
        Assert.Null(Startup.postData["p_note"]);
    }

    [Fact]
    public void SessionSwitchPostsAwayAndTellsNodeTheReason()
    {
        Start();
        // The null note is sent as an empty value, and a lock turns the status 1 into 3.
        Assert.Equal("POST p_user=ann&p_user_status=3&p_note=", Posted(() =>
            Startup.SystemEvents_SessionSwitch(null, new SessionSwitchEventArgs(SessionSwitchReason.SessionLock))));
        Assert.Equal("{ message = SessionLock }", sentToNode[1].ToString());
        // With no server listening, the handler must still report the reason without throwing.
        server.Close();
        Startup.SystemEvents_SessionSwitch(null, new SessionSwitchEventArgs(SessionSwitchReason.SessionUnlock));
        Assert.Equal("{ message = SessionUnlock }", sentToNode[2].ToString());
    }

    [Fact]
    public void SessionEndingPostsTheFieldsUnchanged()
    {
        Start();
        Assert.Equal("POST p_user=ann&p_user_status=1&p_note=", Posted(() =>
            Startup.SystemEvents_SessionEnding(null, new SessionEndingEventArgs(SessionEndReasons.Logoff))));
        server.Close();
        Startup.SystemEvents_SessionEnding(null, new SessionEndingEventArgs(SessionEndReasons.SystemShutdown));
    }
}
