// Starts the mail server stand-in with the site's MailSettings.
using System.Text.Json.Nodes;
using SmtpStub;

var mail = JsonNode.Parse(File.ReadAllText("src/appsettings.json"))!["MailSettings"]!;
await new MailStub((string)mail["SenderEmail"]!, (string)mail["Password"]!, "stubs/SmtpStub/mail")
    .Start((int)mail["Port"]!, default);
