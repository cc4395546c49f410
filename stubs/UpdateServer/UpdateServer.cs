// Stand-in for the game's update server (www.gameupdates.example), which cannot be had here.
// It answers GET /shipho/LatestVersion.php with a version number, on 127.0.0.1 only. The game
// reaches it through the http_proxy setting, so requests come in absolute form
// ("GET http://www.gameupdates.example/shipho/LatestVersion.php HTTP/1.1"); origin form works too.
// Run: mono UpdateServer.exe VERSION [PORT]   (port 8790 by default)

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class UpdateServer : IDisposable
{
    public const int DefaultPort = 8790;
    private const string VersionPath = "/shipho/LatestVersion.php";

    private readonly string version;
    private readonly TcpListener listener;
    private Thread acceptThread;
    private volatile bool stopping;

    public UpdateServer(string version, int port)
    {
        this.version = version;
        listener = new TcpListener(IPAddress.Loopback, port);
    }

    // The port listened on; with port 0 it is the one picked at Start.
    public int Port
    {
        get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
    }

    public void Start()
    {
        listener.Start();
        acceptThread = new Thread(AcceptLoop);
        acceptThread.IsBackground = true;
        acceptThread.Start();
    }

    public void Stop()
    {
        if (acceptThread == null)
        {
            return;
        }
        stopping = true;
        listener.Stop();
        acceptThread.Join();
        acceptThread = null;
    }

    public void Dispose()
    {
        Stop();
    }

    private void AcceptLoop()
    {
        while (!stopping)
        {
            TcpClient client;
            try
            {
                client = listener.AcceptTcpClient();
            }
            catch (Exception)
            {
                if (stopping)
                {
                    return;
                }
                continue;
            }
            ThreadPool.QueueUserWorkItem(Serve, client);
        }
    }

    private void Serve(object state)
    {
        using (TcpClient client = (TcpClient)state)
        {
            try
            {
                client.ReceiveTimeout = 5000;
                client.SendTimeout = 5000;
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);

                string requestLine = reader.ReadLine();
                string line = requestLine;
                while (!string.IsNullOrEmpty(line))
                {
                    line = reader.ReadLine();
                }

                byte[] reply = Encoding.ASCII.GetBytes(Answer(requestLine));
                stream.Write(reply, 0, reply.Length);
                client.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception)
            {
                // A client that goes away or stalls just loses its answer.
            }
        }
    }

    private string Answer(string requestLine)
    {
        string[] parts = (requestLine ?? "").Split(' ');
        if (parts.Length == 3 && parts[0] == "GET" && PathOf(parts[1]) == VersionPath)
        {
            return Response("200 OK", version + "\n");
        }
        return Response("404 Not Found", "Not found\n");
    }

    // The path of a request target, in absolute form (through a proxy) or origin form.
    private static string PathOf(string target)
    {
        Uri uri;
        if (Uri.TryCreate(target, UriKind.Absolute, out uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
        {
            return uri.AbsolutePath;
        }
        int query = target.IndexOf('?');
        return query < 0 ? target : target.Substring(0, query);
    }

    private static string Response(string status, string body)
    {
        return "HTTP/1.0 " + status + "\r\n"
            + "Content-Type: text/plain\r\n"
            + "Content-Length: " + Encoding.ASCII.GetByteCount(body) + "\r\n"
            + "Connection: close\r\n"
            + "\r\n"
            + body;
    }

    public static int Main(string[] args)
    {
        int port = DefaultPort;
        if (args.Length < 1 || args.Length > 2 || (args.Length == 2 && !int.TryParse(args[1], out port)))
        {
            Console.Error.WriteLine("usage: mono UpdateServer.exe VERSION [PORT]");
            return 2;
        }

        UpdateServer server = new UpdateServer(args[0], port);
        server.Start();
        Console.WriteLine("UpdateServer: version " + args[0] + " at http://127.0.0.1:" + server.Port + VersionPath);
        Console.Out.Flush();
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
