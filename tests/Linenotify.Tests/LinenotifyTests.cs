using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Stubs;
using Xunit;

public class LinenotifyTests
{
    static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Each test gets its own LINE Notify stand-in.
    readonly int port = FreePort();
    readonly LineNotifyStub notify;

    public LinenotifyTests()
    {
        notify = new LineNotifyStub(port);
    }

    // Runs Linenotify.dll as a user does, against this test's LINE Notify stand-in.
    string Run(int proxyPort, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Linenotify.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["LINENOTIFY_URL"] = "http://127.0.0.1:" + port + "/api/notify";
        start.Environment["LINENOTIFY_PROXY_IP"] = "127.0.0.1";
        start.Environment["LINENOTIFY_PROXY_PORT"] = proxyPort.ToString();
        using Process process = Process.Start(start)!;
        // Standard output is read to the end before waiting, so the child never blocks on a full
        // output pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    [Theory]
    [InlineData("25:00:00")]
    [InlineData("1:60:00")]
    [InlineData("12:00:60")]
    [InlineData("12:00-00")]
    public void WrongStartTimeStopsBeforeSending(string time)
    {
        string output = Run(FreePort(), "TOKEN", "hello", "world", time, "+T");
        // The program echoes the rejected time on one line, then the error, with "\n" line
        // endings.
        Assert.Equal(time + "\nWrong Time parameter\n", output);
        Assert.Empty(notify.Delivered);
    }

    [Fact]
    public void SendsMessageAndPrintsAnswer()
    {
        string output = Run(FreePort(), "TOKEN", "hello", "world");
        Assert.Equal("{\"status\":200,\"message\":\"ok\"}\n", output);
        // The words after the token are joined with one space into the message.
        Assert.Equal(new[] { "TOKEN", "hello world" }, Assert.Single(notify.Delivered));
    }

    // The message "build done", then the build time since start.
    void AssertBuildReport(string start)
    {
        Assert.Equal(2, notify.Delivered.Count);
        Assert.Equal("build done", notify.Delivered[0][1]);
        string message = notify.Delivered[1][1];
        Assert.StartsWith("Build Time: ", message);
        // Elapsed time is now minus the start time of day, e.g. a run at 13:00:00 with start
        // 1:02:03 expects 11:57:57; the 30-second range allows for the time the run takes.
        TimeSpan expected = DateTime.Now.TimeOfDay - TimeSpan.Parse(start);
        // The 12 characters skipped are "Build Time: ".
        TimeSpan reported = TimeSpan.Parse(message.Substring(12));
        Assert.InRange((expected - reported).Duration(), TimeSpan.Zero, TimeSpan.FromSeconds(30));
    }

    [Theory]
    [InlineData("1:02:03")]
    [InlineData("13:24:35")]
    public void PostsBuildTimeWithPlusT(string start)
    {
        Run(FreePort(), "TOKEN", "build", "done", start, "+T");
        AssertBuildReport(start);
    }

    [Fact]
    public void SendsBothPostsThroughProxyWithAccount()
    {
        int proxyPort = FreePort();
        ProxyStub proxy = new ProxyStub(proxyPort, "alice", "s3cret");
        Run(proxyPort, "TOKEN", "build", "done", "1:02:03", "+T", "alice", "s3cret");
        // Two forwarded requests mean both the message and the build time went through the proxy
        // with the account.
        Assert.Equal(2, proxy.Forwarded.Count);
        AssertBuildReport("1:02:03");
    }
}
