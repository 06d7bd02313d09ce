// Stand-in for the split-flap message board, a device this machine lacks: its local HTTP API on 127.0.0.1,
// with one Local API key, one enablement token and one grid of character codes (flagship 6 x 22 or note 3 x 15).
// Run: dotnet run --project stubs/Vestaboard -- [port] [key] [token] [flagship|note]
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vestaboard
{
    public class Board : IDisposable
    {
        public int[][] Grid { get; private set; }
        public JToken Written { get; private set; }     // the body of the last write taken

        string myKey, myToken;
        HttpListener myListener = new HttpListener();

        public Board(int port, string key, string token, bool note)
        {
            myKey = key; myToken = token;
            Grid = new int[note ? 3 : 6][];
            for (int r = 0; r < Grid.Length; r++) Grid[r] = new int[note ? 15 : 22];
            myListener.Prefixes.Add($"http://127.0.0.1:{port}/");
            myListener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            myListener.Close();
        }

        void serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = myListener.GetContext(); }
                catch (Exception) { return; }           // closed
                int status = 404;
                object reply = new { message = "Not found" };
                try { status = answer(context.Request, ref reply); }
                catch (Exception e) { status = 400; reply = new { message = e.Message }; }
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        int answer(HttpListenerRequest request, ref object reply)
        {
            string body = new StreamReader(request.InputStream).ReadToEnd();
            string path = request.Url.AbsolutePath;
            if (path == "/local-api/enablement" && request.HttpMethod == "POST")
            {
                if (request.Headers["X-Vestaboard-Local-Api-Enablement-Token"] != myToken) { reply = new { message = "Invalid token" }; return 401; }
                reply = new { message = "Local API enabled", apiKey = myKey };
                return 200;
            }
            if (path != "/local-api/message") return 404;
            if (request.Headers["X-Vestaboard-Local-Api-Key"] != myKey) { reply = new { message = "Invalid API key" }; return 401; }
            if (request.HttpMethod == "GET") { reply = new { message = Grid }; return 200; }
            if (request.HttpMethod != "POST") return 404;
            // A bare array of rows, or an object with the rows under characters
            JToken written = JToken.Parse(body);
            int[][] grid = (written is JObject ? written["characters"] : written)?.ToObject<int[][]>();
            if (grid == null || grid.Length != Grid.Length || Array.Exists(grid, row => row == null || row.Length != Grid[0].Length || Array.Exists(row, code => code < 0 || code > 71)))
            {
                reply = new { message = $"Expected {Grid.Length} rows of {Grid[0].Length} codes from 0 to 71" };
                return 400;
            }
            Grid = grid; Written = written;
            reply = new { message = "Message sent" };
            return 201;
        }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 7000;
            string key = args.Length > 1 ? args[1] : "local-api-key", token = args.Length > 2 ? args[2] : "enablement-token";
            bool note = args.Length > 3 && args[3] == "note";
            using (new Board(port, key, token, note))
            {
                Console.WriteLine($"Board stand-in ({(note ? "note 3 x 15" : "flagship 6 x 22")}) on 127.0.0.1:{port} - key {key}, token {token}; Ctrl+C stops it");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
