/*
 * A fake LLM server on 127.0.0.1 for the cloud providers, whose URLs the app fixes: while it lives
 * it is HttpClient's default proxy and answers a CONNECT with its own self-signed TLS, so the
 * Claude and Gemini requests reach it. A plain request (a local server's endpoint) is answered the
 * same way. Each request gets the next scripted reply (repeating the last one); bodies are kept.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TortaRio.Tests.Services.Agent;

internal sealed class FakeCloudServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly IWebProxy _previousProxy = HttpClient.DefaultProxy;
    private readonly X509Certificate2 _cert = new CertificateRequest("CN=fake", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
        .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
    private readonly string[] _replies;

    public List<string> Requests { get; } = new();
    public string Endpoint { get; }

    public FakeCloudServer(params string[] replies)
    {
        _replies = replies;
        _listener.Start();
        Endpoint = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";
        HttpClient.DefaultProxy = new WebProxy(Endpoint) { BypassProxyOnLocal = true };
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => AnswerAsync(client));
        }
    }

    private async Task AnswerAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            Stream stream = client.GetStream();
            var head = await ReadHeadAsync(stream);
            if (head.StartsWith("CONNECT"))
            {
                await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                var tls = new SslStream(stream);
                await tls.AuthenticateAsServerAsync(_cert);
                stream = tls;
                head = await ReadHeadAsync(stream);
            }
            while (head.Length > 0)
            {
                var length = head.Split("\r\n").Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    .Select(l => int.Parse(l[15..].Trim())).FirstOrDefault();
                var body = new byte[length];
                await stream.ReadExactlyAsync(body);
                string reply;
                lock (Requests)
                {
                    Requests.Add(Encoding.UTF8.GetString(body));
                    reply = _replies[Math.Min(Requests.Count - 1, _replies.Length - 1)];
                }
                var bytes = Encoding.UTF8.GetBytes(reply);
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\n\r\n"));
                await stream.WriteAsync(bytes);
                head = await ReadHeadAsync(stream);
            }
        }
        catch (Exception) { }
    }

    private static async Task<string> ReadHeadAsync(Stream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
            head.Append((char)one[0]);
        return head.ToString();
    }

    public void Dispose()
    {
        HttpClient.DefaultProxy = _previousProxy;
        _listener.Stop();
    }
}
