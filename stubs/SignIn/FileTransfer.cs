// Stand-in for the file-transfer message box of the sign-in service (api/auth/FileTransfer), through which the mobile
// scan app and the paired web client of a client session talk. GetMessage?clientSession=&lastMsgUID= waits up to a
// minute for the next message of the session put by another caller (another bearer token): lastMsgUID=ONLY_NEW
// takes only messages put after the call came in, a number those after that message; the answer is
// {"msgUID":"<n>","message":"<text>"}, or 204 when none came. PutMessage?clientSession=&message= adds one.
// The workflow service calls these on its own host, so Serve runs in the host's process on a path of that URL.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SignIn
{
    public static class FileTransfer
    {
        private class Message
        {
            public int UID;
            public string Session;
            public string Sender;
            public string Text;
        }

        private static readonly List<Message> _messages = new List<Message>();
        private static int _lastUID;

        /// <summary>Serves GetMessage and PutMessage under the URL (ending with "/") until the listener is disposed.</summary>
        public static IDisposable Serve(string url)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch (Exception) { return; }
                    Task.Run(() => Handle(ctx));
                }
            });
            return listener;
        }

        private static void Handle(HttpListenerContext ctx)
        {
            string session = ctx.Request.QueryString["clientSession"] ?? "";
            string sender = ctx.Request.Headers["Authorization"];
            string answer = null;
            if (string.IsNullOrEmpty(sender))
                ctx.Response.StatusCode = 401;
            else if (ctx.Request.Url.AbsolutePath.EndsWith("/PutMessage", StringComparison.OrdinalIgnoreCase))
                answer = "{\"msgUID\":\"" + Put(session, sender, ctx.Request.QueryString["message"] ?? "") + "\"}";
            else if (ctx.Request.Url.AbsolutePath.EndsWith("/GetMessage", StringComparison.OrdinalIgnoreCase))
            {
                int after;
                Message msg = Get(session, sender, int.TryParse(ctx.Request.QueryString["lastMsgUID"], out after) ? after : Volatile.Read(ref _lastUID));
                if (msg == null)
                    ctx.Response.StatusCode = 204;
                else
                    answer = "{\"msgUID\":\"" + msg.UID + "\",\"message\":\"" + Escape(msg.Text) + "\"}";
            }
            else
                ctx.Response.StatusCode = 404;
            if (answer != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(answer);
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
            }
            ctx.Response.Close();
        }

        private static int Put(string session, string sender, string text)
        {
            lock (_messages)
            {
                var msg = new Message { UID = ++_lastUID, Session = session, Sender = sender, Text = text };
                _messages.Add(msg);
                Monitor.PulseAll(_messages);
                return msg.UID;
            }
        }

        private static Message Get(string session, string reader, int afterUID)
        {
            DateTime until = DateTime.UtcNow.AddMinutes(1);
            lock (_messages)
            {
                while (true)
                {
                    Message msg = _messages.FirstOrDefault(m => m.UID > afterUID && m.Session == session && m.Sender != reader);
                    TimeSpan wait = until - DateTime.UtcNow;
                    if (msg != null || wait <= TimeSpan.Zero)
                        return msg;
                    Monitor.Wait(_messages, wait);
                }
            }
        }

        private static string Escape(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text)
                sb.Append(c == '"' || c == '\\' ? "\\" + c : c < ' ' ? "\\u" + ((int)c).ToString("x4") : c.ToString());
            return sb.ToString();
        }
    }
}
