// Stand-in for the office HTTP proxy, which can't be reached from here; not the real proxy.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
namespace Stubs
{
    public class ProxyStub
    {
        // Method and URL of each request forwarded.
        public readonly List<string> Forwarded = new List<string>();
        readonly string expected;
        readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false });

        public ProxyStub(int port, string account, string password)
        {
            expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(account + ":" + password));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(() => { while (true) Handle(listener.GetContext()); });
        }

        void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            if (request.Headers["Proxy-Authorization"] != expected)
            {
                Console.WriteLine("Office proxy stand-in: 407 for " + request.RawUrl);
                context.Response.StatusCode = 407;
                context.Response.AddHeader("Proxy-Authenticate", "Basic realm=\"proxy\"");
                context.Response.Close();
                return;
            }
            Console.WriteLine("Office proxy stand-in: forwarding " + request.HttpMethod + " " + request.RawUrl);
            lock (Forwarded) Forwarded.Add(request.HttpMethod + " " + request.RawUrl);
            HttpRequestMessage forward = new HttpRequestMessage(new HttpMethod(request.HttpMethod), request.RawUrl);
            MemoryStream body = new MemoryStream();
            request.InputStream.CopyTo(body);
            forward.Content = new ByteArrayContent(body.ToArray());
            // Of the client's headers only Content-Type and Authorization reach the target, and no
            // response headers come back, whereas an HTTP proxy passes end-to-end headers on both
            // ways.
            if (request.ContentType != null) forward.Content.Headers.TryAddWithoutValidation("Content-Type", request.ContentType);
            if (request.Headers["Authorization"] != null) forward.Headers.TryAddWithoutValidation("Authorization", request.Headers["Authorization"]);
            HttpResponseMessage answer = client.Send(forward);
            context.Response.StatusCode = (int)answer.StatusCode;
            answer.Content.ReadAsStream().CopyTo(context.Response.OutputStream);
            context.Response.Close();
        }
    }
}
