using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Platform.Tests;

/// <summary>
/// Debian's python3-aiosmtpd on a free loopback port, storing each message in a Maildir, as .ci/run
/// installs it; the SMTP settings the mail code reads (SMTP_HOST, SMTP_PORT, SMTP_ENABLE_SSL) point at it.
/// </summary>
public sealed class SmtpSink : IDisposable
{
    // aiosmtpd makes the Maildir (tmp/, new/, cur/) itself when the folder does not exist yet.
    private readonly string _dir = Path.Combine(Directory.CreateTempSubdirectory("smtp-sink").FullName, "mail");
    private readonly Process _server;

    public SmtpSink()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            ["-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{port}", "-c", "aiosmtpd.handlers.Mailbox", _dir]))!;
        for (var i = 0; i < 100; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        Environment.SetEnvironmentVariable("SMTP_HOST", "127.0.0.1");
        Environment.SetEnvironmentVariable("SMTP_PORT", port.ToString());
        Environment.SetEnvironmentVariable("SMTP_ENABLE_SSL", "false");
    }

    /// <summary>The decoded text of each stored message sent to the address.</summary>
    public IEnumerable<string> MessagesTo(string address)
        => Directory.GetFiles(Path.Combine(_dir, "new")).Select(File.ReadAllText).Select(Decode)
            .Where(m => Regex.IsMatch(m, $@"^To: .*{Regex.Escape(address)}", RegexOptions.Multiline | RegexOptions.IgnoreCase));

    /// <summary>The token of the link in the one message sent to the address.</summary>
    public string TokenSentTo(string address)
        => WebUtility.HtmlDecode(Regex.Match(MessagesTo(address).Single(), @"\?token=([A-Za-z0-9_\-]+)").Groups[1].Value);

    private static string Decode(string message)
    {
        var split = message.IndexOf("\n\n", StringComparison.Ordinal) is var i and >= 0 ? i : message.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var headers = message[..split];
        var body = message[split..].Trim();
        if (headers.Contains("Content-Transfer-Encoding: base64", StringComparison.OrdinalIgnoreCase))
            body = Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Replace(body, @"\s", "")));
        else if (headers.Contains("quoted-printable", StringComparison.OrdinalIgnoreCase))
            body = Regex.Replace(body.Replace("=\r\n", "").Replace("=\n", ""), "=([0-9A-F]{2})", m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString());
        return headers + "\n\n" + body;
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }
}
