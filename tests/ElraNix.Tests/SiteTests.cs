using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ElraNix.web.Controllers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Xunit;

namespace ElraNix.Tests;

// The real site, booted once for all tests on a fresh SQLite file.
public class Site : WebApplicationFactory<HomeController>
{
    public readonly string DataFolder = Directory.CreateTempSubdirectory("elranix").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:umbracoDbDSN", $"Data Source={DataFolder}/Umbraco.sqlite.db;Cache=Shared;Foreign Keys=True;Pooling=True");
        builder.UseSetting("Umbraco:CMS:Imaging:HMACSecretKey", Convert.ToBase64String(new byte[64]));
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        Directory.Delete(DataFolder, true);
    }

    public string Setting(string key) => Services.GetRequiredService<IConfiguration>()[key]!;
}

public class SiteTests(Site site) : IClassFixture<Site>
{
    [Fact]
    public async Task BackOfficeAdminLogsIn()
    {
        var response = await site.CreateClient().PostAsJsonAsync("/umbraco/management/api/v1/security/back-office/login", new
        {
            username = site.Setting("Umbraco:CMS:Unattended:UnattendedUserEmail"),
            password = site.Setting("Umbraco:CMS:Unattended:UnattendedUserPassword"),
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    [Fact]
    public async Task PublishedPageRendersThroughItsTemplateAndInDeliveryApi()
    {
        var services = site.Services;
        var template = (await services.GetRequiredService<ITemplateService>().CreateAsync(
            "Page", "page", "@inherits Umbraco.Cms.Web.Common.Views.UmbracoViewPage\n<h1>Rendered @Model.Name</h1>",
            Constants.Security.SuperUserKey)).Result;
        var contentType = new ContentType(services.GetRequiredService<IShortStringHelper>(), -1)
        {
            Alias = "page", Name = "Page", AllowedAsRoot = true, AllowedTemplates = [template],
        };
        contentType.SetDefaultTemplate(template);
        await services.GetRequiredService<IContentTypeService>().CreateAsync(contentType, Constants.Security.SuperUserKey);
        var contentService = services.GetRequiredService<IContentService>();
        var page = contentService.Create("Home page", -1, "page");
        contentService.Save(page);
        contentService.Publish(page, ["*"]);

        var client = site.CreateClient();
        Assert.Contains("<h1>Rendered Home page</h1>", await client.GetStringAsync("/"));
        var delivered = "";
        for (var i = 0; i < 600 && !delivered.Contains("Home page"); i++, await Task.Delay(200))
        {
            delivered = await client.GetStringAsync("/umbraco/delivery/api/v2/content");
        }
        Assert.Contains("\"name\":\"Home page\"", delivered);
    }

    [Fact]
    public async Task IndexShowsItsPage()
    {
        var response = await site.CreateClient().GetAsync("/api/sessions/Index");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("<h1>ElraNix</h1>", await response.Content.ReadAsStringAsync());
    }
}
