// Stand-in for the site's mail server (see README): STARTTLS by localhost.pem, one login, messages saved.
// Run from the repository root, it serves the site's MailSettings.
using System.Buffers;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

// Reads MailSettings from src/appsettings.json, then serves SMTP on loopback at that port,
// accepting only the configured login and writing each received message to its own .eml file.
var mail = JsonNode.Parse(File.ReadAllText("src/appsettings.json"))!["MailSettings"]!;
await new MailStub((string)mail["SenderEmail"]!, (string)mail["Password"]!, "stubs/SmtpStub/mail").Start((int)mail["Port"]!, default);

public class MailStub(string user, string password, string folder) : MessageStore
{
    public Task Start(int port, CancellationToken stop)
    {
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(this);
        services.Add(new DelegatingUserAuthenticator((u, p) => u == user && p == password));
        return new SmtpServer.SmtpServer(new SmtpServerOptionsBuilder().Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port))
            .Certificate(X509Certificate2.CreateFromPemFile(AppContext.BaseDirectory + "localhost.pem")).AuthenticationRequired()).Build(), services).StartAsync(stop);
    }

    public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        var path = $"{Directory.CreateDirectory(folder).FullName}/{Guid.NewGuid()}.eml";
        await File.WriteAllBytesAsync(path, buffer.ToArray(), cancellationToken);
        return SmtpResponse.Ok;
    }
}
