/*
 * Site boots the real application once per test class, with its SQLite database, Umbraco temp
 * files and Lucene indexes all in one new temp folder. It also picks a free port for mail and
 * starts MailStub there, so the site's mails land as .eml files in that same folder. SiteTests
 * share that one Site through the class fixture. Post finds mails by reading every .eml file in
 * the folder and then deleting them, so it relies on xUnit running the tests of one class one
 * after another.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using ElraNix.web.Controllers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Xunit;

namespace ElraNix.Tests;

// The site, booted once with its database, temp files and mails in a new folder.
public class Site : WebApplicationFactory<HomeController>
{
    public readonly string Folder = Directory.CreateTempSubdirectory("elranix").FullName;

    /// <summary>
    /// Reading Services makes WebApplicationFactory start the server if it has not started yet.
    /// Writes to this configuration change the running host's settings in memory, which the
    /// refused-login test uses.
    /// </summary>
    public IConfiguration Config => Services.GetRequiredService<IConfiguration>();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:umbracoDbDSN", $"Data Source={Folder}/Umbraco.sqlite.db");
        builder.UseSetting("Umbraco:CMS:Imaging:HMACSecretKey", "test");
        // This is set for the whole test process, not only this host. With EnvironmentTemp,
        // Umbraco takes its temp path from the system temp directory, which .NET reads from TMPDIR
        // on Unix.
        Environment.SetEnvironmentVariable("TMPDIR", Folder);
        builder.UseSetting("Umbraco:CMS:Hosting:LocalTempStorageLocation", "EnvironmentTemp");
        builder.UseSetting("Umbraco:CMS:Examine:LuceneDirectoryFactory", "TempFileSystemDirectoryFactory");
        // Binding port 0 lets the OS choose a free loopback port. Its number is read and the
        // listener is stopped, so MailStub can bind the same port later.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        builder.UseSetting("MailSettings:Port", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        listener.Stop();
    }

    protected override IHost CreateHost(IHostBuilder builder)
    {
        var host = base.CreateHost(builder);
        var mail = host.Services.GetRequiredService<IConfiguration>().GetSection("MailSettings");
        // This runs after the host is built, so the port and credentials come from the final
        // configuration, including the port set above. The returned task is discarded, so the
        // server keeps running in the background while the tests run.
        _ = new MailStub(mail["SenderEmail"]!, mail["Password"]!, Folder).Start(int.Parse(mail["Port"]!), default);
        return host;
    }
}

public class SiteTests(Site site) : IClassFixture<Site>
{
    [Fact]
    public async Task BackOfficeAdminLogsIn()
    {
        // These are the admin credentials of the unattended install.
        var admin = site.Config.GetSection("Umbraco:CMS:Unattended");
        (await site.CreateClient().PostAsJsonAsync("/umbraco/management/api/v1/security/back-office/login",
            new { username = admin["UnattendedUserEmail"], password = admin["UnattendedUserPassword"] })).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task PublishedPageRendersThroughItsTemplateAndInDeliveryApi()
    {
        T Get<T>() where T : notnull => site.Services.GetRequiredService<T>();
        var template = (await Get<ITemplateService>().CreateAsync("Page", "testPage",
            "@inherits Umbraco.Cms.Web.Common.Views.UmbracoViewPage\n<h1>@Model.Name</h1>", Constants.Security.SuperUserKey)).Result;
        // A parent id of -1 places the content type at the root.
        var page = new ContentType(Get<IShortStringHelper>(), -1) { Alias = "page", Name = "Page" };
        page.SetDefaultTemplate(template);
        await Get<IContentTypeService>().CreateAsync(page, Constants.Security.SuperUserKey);
        var content = Get<IContentService>();
        var home = content.Create("Home page", -1, "page");
        content.Save(home);
        // The "*" argument publishes all cultures.
        content.Publish(home, ["*"]);

        var client = site.CreateClient();
        Assert.Contains("<h1>Home page</h1>", await client.GetStringAsync("/"));
        // The Delivery API indexes a minute after boot.
        var delivered = "";
        // This polls up to 600 times, waiting 200 ms after each request, which allows about two
        // minutes.
        for (var i = 0; i < 600 && !delivered.Contains("Home page"); i++, await Task.Delay(200))
            delivered = await client.GetStringAsync("/umbraco/delivery/api/v2/content");
        Assert.Contains("Home page", delivered);
    }

    [Fact]
    public async Task IndexShowsItsPage()
    {
        Assert.Contains("<h1>ElraNix</h1>", await site.CreateClient().GetStringAsync("/api/sessions/Index"));
    }

    /// <summary>
    /// Every field is fixed except quantity. full_name contains &amp;, &lt; and &gt; to test HTML
    /// escaping, and load "l_x" should arrive as "l x". The method returns the response text
    /// together with every mail written during the post. It deletes those mail files so that the
    /// next call starts from an empty folder.
    /// </summary>
    private async Task<(string, MimeKit.MimeMessage[])> Post(string action, string quantity = "0")
    {
        var answer = await site.CreateClient().PostAsync("/api/sessions/" + action, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["full_name"] = "A & <B>", ["email"] = "e", ["phone"] = "p", ["service"] = "s", ["quantity"] = quantity, ["load"] = "l_x", ["message"] = "m",
        }));
        var mails = Directory.GetFiles(site.Folder, "*.eml");
        var read = mails.Select(f => MimeKit.MimeMessage.Load(f)).ToArray();
        Array.ForEach(mails, System.IO.File.Delete);
        return (await answer.Content.ReadAsStringAsync(), read);
    }

    [Fact]
    public async Task EmailSenderIsNoAction() => Assert.Empty((await Post("EmailSender?title=t&emailBody=b")).Item2);

    [Theory]
    [InlineData("RequestAQuote", "3", "Request A Quote", "<p>Service: s</p><p>Quantity: 3</p>")]
    [InlineData("RequestAQuote", "0", "Request A Quote", "<p>Service: s</p><p>Loads: l x</p>")]
    [InlineData("CallMe", "3", "Call Me", "")]
    public async Task FormIsEmailed(string action, string quantity, string subject, string fields)
    {
        var (answer, mails) = await Post(action, quantity);
        Assert.Contains("Email sent successfully", answer);
        var mail = Assert.Single(mails);
        // Sender, receiver and subject are joined into one string, so a single failure shows all
        // three values.
        Assert.Equal($"{site.Config["MailSettings:SenderEmail"]} {site.Config["MailSettings:ReceiverEmail"]} {subject}", $"{mail.From} {mail.To} {mail.Subject}");
        // TrimEnd drops trailing whitespace after the last paragraph.
        Assert.Equal($"<p>Client Name: A &amp; &lt;B&gt;</p><p>Email Address: e </p><p>Phone number: p</p>{fields}<p>Message: m</p>", mail.HtmlBody.TrimEnd());
    }

    [Fact]
    public async Task RefusedLoginAnswersEmailNotSent()
    {
        var password = site.Config["MailSettings:Password"];
        // The wrong password makes MailStub refuse the login. The real password is restored before
        // the assertions, so a failing assertion cannot leave it wrong for later tests.
        site.Config["MailSettings:Password"] = "wrong";
        var (answer, mails) = await Post("CallMe");
        site.Config["MailSettings:Password"] = password;
        Assert.Contains("Email not sent", answer);
        Assert.Empty(mails);
    }
}
