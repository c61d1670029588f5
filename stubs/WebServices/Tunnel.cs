// Stands in for the network between the program and the public web services: the proxy side of a
// CONNECT, the certificate authority that vouches for every name asked, and the data folder that
// every answer is rendered from.
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Connections;

namespace Seltatra.Tools.WebServices;

internal static class Tunnel
{
    /// <summary>
    /// Reads the proxy request head, accepts only CONNECT, answers 200 and hands the rest of the
    /// connection (the client's TLS) to the next layer. The host asked is kept for certificate
    /// selection when the client sends no SNI name.
    /// </summary>
    internal static ConnectionDelegate Connect(ConnectionDelegate next) => async connection =>
    {
        var input = connection.Transport.Input;
        while (true)
        {
            var read = await input.ReadAsync();
            if (Head(read.Buffer, out string head, out SequencePosition end))
            {
                input.AdvanceTo(end);
                string[] line = head.Split("\r\n")[0].Split(' ');
                int colon = line is ["CONNECT", _, _] ? line[1].LastIndexOf(':') : -1;
                if (colon <= 0)
                {
                    await connection.Transport.Output.WriteAsync("HTTP/1.1 405 Method Not Allowed\r\nConnection: close\r\n\r\n"u8.ToArray());
                    return;
                }
                connection.Items["host"] = line[1][..colon].Trim('[', ']');
                await connection.Transport.Output.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
                await next(connection);
                return;
            }
            if (read.IsCompleted || read.Buffer.Length > 16384) return;
            input.AdvanceTo(read.Buffer.Start, read.Buffer.End);
        }
    };

    static bool Head(ReadOnlySequence<byte> buffer, out string head, out SequencePosition end)
    {
        var reader = new SequenceReader<byte>(buffer);
        bool found = reader.TryReadTo(out ReadOnlySequence<byte> text, "\r\n\r\n"u8);
        head = found ? Encoding.ASCII.GetString(text) : ""; end = reader.Position;
        return found;
    }
}

/// <summary>
/// A CA made at each start; its PEM is written (to a .tmp, then moved) for the program to trust
/// through SSL_CERT_FILE. Each name's certificate is issued once, on first use.
/// </summary>
internal sealed class Authority
{
    readonly X509Certificate2 root;
    readonly ConcurrentDictionary<string, X509Certificate2> issued = new(StringComparer.OrdinalIgnoreCase);
    internal string File { get; }

    internal Authority(string file)
    {
        var request = new CertificateRequest("CN=Services web de remplacement", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        root = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        File = file;
        System.IO.File.WriteAllText(file + ".tmp", root.ExportCertificatePem() + "\n");
        System.IO.File.Move(file + ".tmp", file, true);
    }

    internal X509Certificate2 For(string name) => issued.GetOrAdd(name, Issue);

    X509Certificate2 Issue(string name)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var subject = new X500DistinguishedNameBuilder(); subject.AddCommonName(name);
        var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        if (IPAddress.TryParse(name, out var address)) names.AddIpAddress(address); else names.AddDnsName(name);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(root, true, false));
        // A serial number is a positive integer: the top bit of its first byte stays clear.
        byte[] serial = RandomNumberGenerator.GetBytes(12); serial[0] &= 0x7F;
        using var certificate = request.Create(root, DateTimeOffset.UtcNow.AddDays(-1), root.NotAfter.AddDays(-1), serial);
        return certificate.CopyWithPrivateKey(key);
    }
}

/// <summary>
/// The data folder. Files are read at each request, so an edit shows at once; a missing file gives
/// 503 and a missing entry 404, so the program shows its own error.
/// </summary>
internal sealed record Data(string Folder)
{
    internal string Path(string name) => System.IO.Path.Combine(Folder, name);

    internal IResult Use(string name, Func<JsonNode, object?> render) =>
        !File.Exists(Path(name)) ? Results.StatusCode(503)
        : render(JsonNode.Parse(File.ReadAllText(Path(name)))!) switch { null => Results.NotFound(), IResult result => result, var value => Results.Json(value) };

    internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
