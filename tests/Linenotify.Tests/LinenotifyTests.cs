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

    // Runs Linenotify.dll as a user does, against the LINE Notify stand-in on notifyPort.
    static string Run(int notifyPort, int proxyPort, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Linenotify.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["LINENOTIFY_URL"] = "http://127.0.0.1:" + notifyPort + "/api/notify";
        start.Environment["LINENOTIFY_PROXY_IP"] = "127.0.0.1";
        start.Environment["LINENOTIFY_PROXY_PORT"] = proxyPort.ToString();
        using Process process = Process.Start(start)!;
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
        int port = FreePort();
        LineNotifyStub notify = new LineNotifyStub(port);
        string output = Run(port, FreePort(), "TOKEN", "hello", "world", time, "+T");
        Assert.Equal(time + "\nWrong Time parameter\n", output);
        Assert.Empty(notify.Delivered);
    }

    [Fact]
    public void SendsMessageAndPrintsAnswer()
    {
        int port = FreePort();
        LineNotifyStub notify = new LineNotifyStub(port);
        string output = Run(port, FreePort(), "TOKEN", "hello", "world");
        Assert.Equal("{\"status\":200,\"message\":\"ok\"}\n", output);
        Assert.Equal(new[] { "TOKEN", "hello world" }, Assert.Single(notify.Delivered));
    }

    static void AssertBuildTime(string message, string start)
    {
        Assert.StartsWith("Build Time: ", message);
        TimeSpan expected = DateTime.Now.TimeOfDay - TimeSpan.Parse(start);
        TimeSpan reported = TimeSpan.Parse(message.Substring(12));
        Assert.InRange((expected - reported).Duration(), TimeSpan.Zero, TimeSpan.FromSeconds(30));
    }

    [Theory]
    [InlineData("1:02:03")]
    [InlineData("13:24:35")]
    public void PostsBuildTimeWithPlusT(string start)
    {
        int port = FreePort();
        LineNotifyStub notify = new LineNotifyStub(port);
        Run(port, FreePort(), "TOKEN", "build", "done", start, "+T");
        Assert.Equal(2, notify.Delivered.Count);
        Assert.Equal("build done", notify.Delivered[0][1]);
        AssertBuildTime(notify.Delivered[1][1], start);
    }

    [Fact]
    public void SendsBothPostsThroughProxyWithAccount()
    {
        int port = FreePort(), proxyPort = FreePort();
        LineNotifyStub notify = new LineNotifyStub(port);
        ProxyStub proxy = new ProxyStub(proxyPort, "alice", "s3cret");
        Run(port, proxyPort, "TOKEN", "build", "done", "1:02:03", "+T", "alice", "s3cret");
        Assert.Equal(2, proxy.Forwarded.Count);
        Assert.Equal("build done", notify.Delivered[0][1]);
        AssertBuildTime(notify.Delivered[1][1], "1:02:03");
    }
}
