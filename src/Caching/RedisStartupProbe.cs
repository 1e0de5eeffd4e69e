/*
 * Checks at startup whether a Redis endpoint answers by speaking RESP over a plain TCP socket.
 * ProbeAsync parses the connection string, then runs ProbeCoreAsync under one overall
 * DefaultTimeout cap. ProbeCoreAsync connects, sends AUTH (when the endpoint is
 * password-protected) and PING in one write, and reads the replies back in that order. Every
 * outcome except caller cancellation becomes a RedisProbeResult: either Healthy, or a
 * RedisProbeFailure category with a reason.
 */
using System.Buffers;
using System.Net.Sockets;
using System.Text;

namespace TorroZo.Services.Platform.Caching;

/// <summary>
/// Real connection + command timeout on a raw RESP socket. Talks the Redis wire protocol
/// directly (AUTH when a password is configured, then PING) and reports whether the
/// endpoint is healthy or why it is not.
/// </summary>
public sealed class RedisStartupProbe
{
    /// <summary>
    /// Per-step timeout.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// OperationCanceledException is the only exception that escapes; parse errors, timeouts and
    /// socket faults all come back as results.
    /// </summary>
    public async Task<RedisProbeResult> ProbeAsync(
        string connectionString,
        CancellationToken cancellationToken = default)
    {
        if (!connectionString.TryParse(out var endpoint, out var configurationError))
        {
            // A failed parse still returns a result, with a placeholder endpoint (empty host, port
            // 6379) and the parser's message as the reason.
            return new RedisProbeResult
            {
                Healthy = false,
                Endpoint = new RedisEndpoint(string.Empty, RedisEndpoint.DefaultPort, null),
                Failure = RedisProbeFailure.Misconfigured,
                FailureReason = configurationError
            };
        }

        // This caps the whole probe at DefaultTimeout in total. The reads in ProbeCoreAsync
        // have no timeout of their own, so this cap, which also cancels the probe's token, is
        // what ends a probe against a server that accepts the connection but never replies.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(DefaultTimeout);
        try
        {
            return await ProbeCoreAsync(endpoint, timeoutSource.Token)
                .WaitAsync(DefaultTimeout, cancellationToken);
        }
        catch (Exception exception)
            when (exception is TimeoutException ||
                  (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            timeoutSource.Cancel();
            return Fail(endpoint, RedisProbeFailure.Unreachable,
                $"no PONG within {DefaultTimeout.TotalSeconds:0}s");
        }
        catch (OperationCanceledException)
        {
            throw;   // caller-requested cancellation propagates, not a dependency fault
        }
        catch (Exception exception)
        {
            return Fail(endpoint, RedisProbeFailure.Unreachable, exception.Message);
        }
    }

    private static async Task<RedisProbeResult> ProbeCoreAsync(
        RedisEndpoint endpoint, CancellationToken cancellationToken)
    {
        try
        {
            // The client and stream are disposed on every return path, including the early AUTH
            // failure.
            using var client = new TcpClient();
            await client.ConnectAsync(endpoint.Host, endpoint.Port, cancellationToken)
                .AsTask()
                .WaitAsync(DefaultTimeout, cancellationToken);

            await using var stream = client.GetStream();
            var hasAuth = endpoint.AuthMode == RedisAuthMode.PasswordProtected;

            // The commands are pipelined. Redis answers in command order, so the first reply read
            // belongs to AUTH and the second to PING.
            var command = hasAuth
                ? Encode("AUTH", endpoint.Password) + Encode("PING")
                : Encode("PING");
            await stream.WriteAsync(Encoding.UTF8.GetBytes(command), cancellationToken)
                .AsTask()
                .WaitAsync(DefaultTimeout, cancellationToken);

            if (hasAuth)
            {
                // Only +OK passes; any other reply ends the probe here, with the PING reply left
                // unread.
                var authReply = await ReadRespReplyAsync(stream, cancellationToken);
                if (!(authReply.ReplyType is RespReplyType.Simple &&
                      authReply.Content.Equals("OK", StringComparison.OrdinalIgnoreCase)))
                {
                    var authFailure = IsAuthRejected(authReply.Content)
                        ? RedisProbeFailure.PasswordRejected
                        : RedisProbeFailure.UnexpectedResponse;
                    return Fail(endpoint, authFailure, "AUTH -> " + authReply.Content);
                }
            }

            var pingReply = await ReadRespReplyAsync(stream, cancellationToken);
            if (pingReply.ReplyType == RespReplyType.Simple &&
                pingReply.Content.Equals("PONG", StringComparison.OrdinalIgnoreCase))
                return new RedisProbeResult { Healthy = true, Endpoint = endpoint };

            if (pingReply.ReplyType == RespReplyType.Error)
            {
                // Separates a server demanding a password the configuration lacks from one
                // rejecting the password that was sent.
                var errorFailure = ClassifyError(pingReply.Content, endpoint);
                return Fail(endpoint, errorFailure, "PING -> " + pingReply.Content);
            }

            return Fail(endpoint, RedisProbeFailure.UnexpectedResponse,
                "PING -> " + pingReply.Content);
        }
        catch (TimeoutException)
        {
            return Fail(endpoint, RedisProbeFailure.Unreachable,
                $"no PONG within {DefaultTimeout.TotalSeconds:0}s");
        }
        catch (OperationCanceledException)
        {
            throw;   // caller-requested cancellation propagates, not a dependency fault
        }
        catch (Exception exception)
            when (exception is EndOfStreamException or InvalidDataException)
        {
            // Early close or an overlong line means the socket was reached but the reply was bad,
            // so these count as UnexpectedResponse. Other I/O errors fall through as Unreachable.
            return Fail(endpoint, RedisProbeFailure.UnexpectedResponse, exception.Message);
        }
        catch (Exception exception)
        {
            return Fail(endpoint, RedisProbeFailure.Unreachable, exception.Message);
        }
    }

    private static RedisProbeResult Fail(
        RedisEndpoint endpoint, RedisProbeFailure failure, string reason) =>
        new()
        {
            Healthy = false,
            Endpoint = endpoint,
            Failure = failure,
            FailureReason = reason
        };

    /// <summary>
    /// Example: NOAUTH Authentication required maps to MissingPassword when no password is
    /// configured and to PasswordRejected when one was sent. ERR unknown command becomes
    /// UnexpectedResponse.
    /// </summary>
    private static RedisProbeFailure ClassifyError(string content, RedisEndpoint endpoint)
    {
        if (ContainsAny(content, "NOAUTH", "NOPERM"))
        {
            return endpoint.AuthMode == RedisAuthMode.PasswordProtected
                ? RedisProbeFailure.PasswordRejected
                : RedisProbeFailure.MissingPassword;
        }
        return IsAuthRejected(content)
            ? RedisProbeFailure.PasswordRejected
            : RedisProbeFailure.UnexpectedResponse;
    }

    private static bool IsAuthRejected(string content) =>
        ContainsAny(content, "WRONGPASS", "invalid username-password",
            "Client sent AUTH, but no password is set");

    private static bool ContainsAny(string content, params string[] needles) =>
        needles.Any(n => content.Contains(n, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds a RESP array of bulk strings. Lengths are UTF-8 byte counts because Redis reads
    /// exactly that many bytes. Encode("PING") gives *1\r\n$4\r\nPING\r\n, and a password é is
    /// announced as $2.
    /// </summary>
    private static string Encode(params string[] args)
    {
        var builder = new StringBuilder();
        builder.Append('*').Append(args.Length).Append("\r\n");
        foreach (var arg in args)
        {
            var byteCount = Encoding.UTF8.GetByteCount(arg);
            builder.Append('$').Append(byteCount).Append("\r\n")
                   .Append(arg).Append("\r\n");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Reads one RESP reply. Simple strings and errors are returned verbatim; bulk strings are
    /// skipped and returned with their length, every other type as the raw line. Never
    /// buffered beyond one line / one bulk payload.
    /// </summary>
    private static async Task<RespReply> ReadRespReplyAsync(
        NetworkStream stream, CancellationToken cancellationToken)
    {
        var line = await ReadLineAsync(stream, cancellationToken);
        // A bare CRLF from the server also reads as empty and is reported as a closed connection.
        if (line.Length == 0)
            throw new EndOfStreamException("Redis closed the connection before replying.");

        switch (line[0])
        {
            case '+':
                return new RespReply(RespReplyType.Simple, line[1..]);
            case '-':
                return new RespReply(RespReplyType.Error, line[1..]);
            case '$':
                // The payload is consumed, not returned. $5 skips 7 bytes (five plus CRLF) and
                // yields Content 5; $-1 skips nothing; an unparsable length becomes 0 and skips
                // only the CRLF.
                var length = int.TryParse(line[1..], out var n) ? n : 0;
                if (length >= 0)
                    await SkipBytesAsync(stream, length + 2, cancellationToken); // payload + CRLF
                return new RespReply(RespReplyType.Other, line[1..]);
            default:
                return new RespReply(RespReplyType.Other, line);
        }
    }

    private static async Task<string> ReadLineAsync(
        NetworkStream stream, CancellationToken cancellationToken)
    {
        // Reads one byte at a time so nothing past the LF is consumed; a larger read could swallow
        // the PING reply queued behind the AUTH reply.
        var singleByte = new byte[1];
        var sb = new StringBuilder();
        while (true)
        {
            var read = await stream.ReadAsync(singleByte, cancellationToken);
            if (read == 0) break;                 // EOF before CRLF
            // Each byte becomes one char, so UTF-8 is not decoded. The texts matched later (OK,
            // PONG and the error codes) are all ASCII.
            var c = (char)singleByte[0];
            if (c == '\n') break;                 // accept bare LF, tolerate odd servers
            if (c == '\r') continue;
            sb.Append(c);
            // The check runs after appending, so the 1025th character throws; a server that never
            // sends LF cannot grow the line without bound.
            if (sb.Length > 1024)
                throw new InvalidDataException("RESP reply line exceeded 1024 bytes.");
        }
        return sb.ToString();
    }

    private static async Task SkipBytesAsync(
        NetworkStream stream, int count, CancellationToken cancellationToken)
    {
        // Discards large payloads in chunks of at most 2048 bytes. A count of 0 allocates an empty
        // buffer and skips the loop.
        var buffer = new byte[Math.Min(count, 2048)];
        var remaining = count;
        while (remaining > 0)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, remaining)),
                cancellationToken);
            if (read == 0)
                throw new EndOfStreamException("Redis closed the connection mid-reply.");
            remaining -= read;
        }
    }

    private enum RespReplyType { Simple, Error, Other }

    private readonly record struct RespReply(RespReplyType ReplyType, string Content);
}
