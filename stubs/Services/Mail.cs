// Stands in for the SMTP server the program sends its messages through: STARTTLS with a self-signed
// certificate made at start, AUTH required (user ai-phone, password secret); each mail is kept as an .eml file.
using System.Buffers;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Net;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace StandIns;

internal sealed class MailServer : IMessageStore, IAsyncDisposable
{
    public const int Port = 2525;
    public const string User = "ai-phone", Password = "secret";

    readonly string folder;
    readonly CancellationTokenSource stop = new();
    Task running;

    MailServer(string folder) => this.folder = folder;

    public static async Task<MailServer> StartAsync(string folder)
    {
        var mail = new MailServer(folder);
        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)).Certificate(SelfSignedCertificate())
                .AuthenticationRequired(true).AllowUnsecureAuthentication(false))
            .Build();
        var listeners = new EndpointListenerFactory();
        var started = new TaskCompletionSource();
        listeners.EndpointStarted += (_, _) => started.TrySetResult();
        var provider = new SmtpServer.ComponentModel.ServiceProvider();
        provider.Add(listeners);
        provider.Add((IMessageStore)mail);
        provider.Add(new DelegatingUserAuthenticator((user, password) =>
        {
            bool ok = user == User && password == Password;
            Services.Log($"SMTP AUTH {user}: {(ok ? "accepted" : "refused")}");
            return ok;
        }));
        mail.running = new SmtpServer.SmtpServer(options, provider).StartAsync(mail.stop.Token);
        if (await Task.WhenAny(started.Task, mail.running) == mail.running) await mail.running; // throws when the port cannot be had
        return mail;
    }

    public async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken token)
    {
        string path = Path.Combine(folder, $"{Services.Stamp()}.eml");
        await using (var file = File.Create(path))
            foreach (var segment in buffer) await file.WriteAsync(segment, token);
        Services.Log($"SMTP mail from {transaction.From?.AsAddress()} to {string.Join(", ", transaction.To.Select(t => t.AsAddress()))} -> {path}");
        // Every message is accepted and only stored, whatever its sender or recipients, and
        // nothing is relayed onward, unlike a real mail server, which delivers the mail to the
        // recipients' servers.
        return SmtpResponse.Ok;
    }

    /// <summary>A self-signed certificate for localhost; re-imported from PFX so that SslStream on Linux can use its key.</summary>
    static X509Certificate2 SelfSignedCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        try { await running; } catch (OperationCanceledException) { }
    }
}
