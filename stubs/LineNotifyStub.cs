// Stand-in for LINE Notify (POST /api/notify), which can't be reached from here; not the real service.
// dotnet run --project stubs -- <notify port> [<proxy port> <account> <password>]
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace Stubs
{
    public class LineNotifyStub
    {
        // Token and message of each notification delivered.
        public readonly List<string[]> Delivered = new List<string[]>();

        public LineNotifyStub(int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/api/notify/");
            listener.Start();
            Task.Run(() => { while (true) Handle(listener.GetContext()); });
        }

        void Handle(HttpListenerContext context)
        {
            string auth = context.Request.Headers["Authorization"] ?? "";
            string answer = "{\"status\":401,\"message\":\"Invalid access token\"}";
            context.Response.StatusCode = 401;
            // Any non-empty bearer token is accepted and recorded here, whereas the real LINE
            // Notify answers 401 for a token it did not issue.
            if (auth.StartsWith("Bearer ") && auth.Length > 7)
            {
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                NameValueCollection form = System.Web.HttpUtility.ParseQueryString(body);
                string token = auth.Substring(7);
                System.Console.WriteLine("LINE Notify stand-in: token " + token + ", message: " + form["message"]);
                lock (Delivered) Delivered.Add(new[] { token, form["message"] });
                answer = "{\"status\":200,\"message\":\"ok\"}";
                context.Response.StatusCode = 200;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static void Main(string[] args)
        {
            new LineNotifyStub(int.Parse(args[0]));
            System.Console.WriteLine("LINE Notify stand-in: http://127.0.0.1:" + args[0] + "/api/notify");
            if (args.Length > 3)
            {
                new ProxyStub(int.Parse(args[1]), args[2], args[3]);
                System.Console.WriteLine("Office proxy stand-in: 127.0.0.1:" + args[1]);
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
