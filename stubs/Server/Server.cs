// Stand-in for the LorraVel server, which checks the licence key and runs the AI. It is a licence
// server, so this stand-in refuses every request: HTTP 403 with a JSON "error" text. No key is ever
// accepted. It prints each request's method and path.
//   Server.exe PORT      (listens on 127.0.0.1 only)
using System;
using System.Net;
using System.Text;

static class Server
{
    const string Refusal = "{\"error\":\"The licence key is not accepted.\"}";

    static int Main(string[] args)
    {
        int port;
        if (args.Length != 1 || !int.TryParse(args[0], out port))
        {
            Console.Error.WriteLine("usage: Server.exe PORT");
            return 2;
        }
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("LorraVel server stand-in on http://127.0.0.1:" + port + "/ : every request is refused");
        while (true)
        {
            var context = listener.GetContext();
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
            byte[] body = Encoding.UTF8.GetBytes(Refusal);
            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
