/*
 * Exercises the application services (licence invoices, schedules, issues, Excel inventory and
 * instance round trips, predicate previews) against in-memory fakes of their repositories. Each
 * test registers Fake handlers keyed by method name, runs one service call, then checks the
 * returned output together with the calls or object changes recorded by the fakes. Every test
 * builds its own fakes and services, so no state passes between tests.
 */
using System.ComponentModel.DataAnnotations;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Enums;
using Alnorel.CyraVan.Core.App.Services;
using Alnorel.CyraVan.Core.Compliance;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Core.Tests.Keys;

public class DataServiceTests
{
    [Fact]
    public async Task Invoice_FillsTheShippedTemplateWithEncodedBillingDataAndLines()
    {
        var payments = Fake<IPaymentsRepository>.Create();
        // The handler ignores its arguments, so the invoice number given to the service is checked
        // only through the recorded call below.
        payments.Handlers["GetInvoiceAsync"] = _ => new Invoice
        {
            Id = 7, InvoiceNumber = "2026/0007", InvoiceDate = new DateTime(2026, 3, 1), CreatedBy = 3,
            TaxableAmount = 100m, Tax = 22m,
            InvoiceLines = new List<InvoiceLine>
            {
                new() { ItemNumber = 1, ProductCode = "LIC", ProductDescription = "Licence <1 year>", Quantity = 2, UnitPrice = 50m, Tax = 22m }
            }
        };
        var orgs = Fake<IOrganizationsRepository>.Create();
        orgs.Handlers["GetBillingDetailsAsyncId"] = _ => new BillingDetails
        {
            CompanyName = "Rossi & Figli", Address1 = "Via Roma 1", City = "Milano", ZipCode = "20100",
            Country = "Italy", CertifiedEmail = "pec@rossi.example", SDI = "ABC1234"
        };
        var service = new LicenseService(Fake<ILicenseRepository>.Create().Object, payments.Object, orgs.Object);

        // The invoice comes back as bytes and is decoded as UTF-8 so the markup can be searched as
        // text.
        var html = System.Text.Encoding.UTF8.GetString(await service.GenerateInvoiceAsync(5, 7));

        // Single requires exactly one repository call, and its first argument must be 5, the first
        // value passed to GenerateInvoiceAsync.
        Assert.Equal(5, payments.Calls.Single().Args[0]);
        // No "{{" marker may survive, so every placeholder must have been filled.
        Assert.DoesNotContain("{{", html);
        Assert.Contains("2026/0007", html);
        // Billing and line text is HTML-encoded: "&" becomes "&amp;", and "<1 year>" below becomes
        // "&lt;1 year&gt;".
        Assert.Contains("Rossi &amp; Figli", html);
        Assert.Contains("<td>Licence &lt;1 year&gt;</td>", html);
        // The total is taxable 100 plus tax 22, so 122, written with a comma decimal separator.
        Assert.Contains("122,00", html);
    }

    [Fact]
    public void Schedule_CronIsValidatedAndDescribed()
    {
        // "30 14 * * 1-5" means minute 30, hour 14, Monday to Friday, which gives the expected
        // description.
        var schedule = new Schedule { ScheduleType = ScheduleTypeEnum.Recurring, CronExpression = "30 14 * * 1-5" };
        Assert.True(Validator.TryValidateObject(schedule, new ValidationContext(schedule), null, true));
        Assert.Equal("At 14:30, Monday through Friday", schedule.Description);

        schedule.CronExpression = "0 */15 * * * *";
        Assert.True(Validator.TryValidateObject(schedule, new ValidationContext(schedule), null, true));
        Assert.Equal("Every 15 minutes", schedule.Description);

        // Hour 25 is outside 0–23, so validation fails with one error and Description turns null.
        schedule.CronExpression = "0 25 * * *";
        var errors = new List<ValidationResult>();
        Assert.False(Validator.TryValidateObject(schedule, new ValidationContext(schedule), errors, true));
        Assert.Equal("Invalid cron expression", Assert.Single(errors).ErrorMessage);
        Assert.Null(schedule.Description);

        // A one-time schedule is described from StartDate alone, without any cron expression.
        var once = new Schedule { ScheduleType = ScheduleTypeEnum.OneTime, StartDate = new DateTime(2026, 1, 31, 14, 5, 0) };
        Assert.Equal("On 2026-01-31 at 14:05", once.Description);
    }

    /// <summary>
    /// Builds an IssuesService over an empty configuration and fresh fakes, and returns the issues
    /// repository fake so each test can set its handlers. The last dependency is null, so the tests
    /// that use this helper must not reach it.
    /// </summary>
    private static (IssuesService Service, Fake<IIssuesRepository> Repo) Issues()
    {
        var repo = Fake<IIssuesRepository>.Create();
        var service = new IssuesService(new ConfigurationBuilder().Build(), Fake<IPolicyRepository>.Create().Object,
            repo.Object, Fake<IServersRepository>.Create().Object, null!);
        return (service, repo);
    }

    [Fact]
    public async Task IssueDescription_TokensResolveFromTheStoredEvaluationData()
    {
        var (service, repo) = Issues();
        // $Database$ takes a top-level JSON value, $Values.log_used_percent$ follows the dot into
        // the nested object, and $Missing$ has no match, so it becomes $TAG_Missing_NOT_FOUND$.
        var issue = new Issue
        {
            Description = "Log of $Database$ is $Values.log_used_percent$% full ($Missing$)",
            EvaluationResultData = "{\"Database\":\"sales\",\"Values\":{\"log_used_percent\":91}}"
        };
        repo.Handlers["GetAsync"] = _ => issue;

        var resolved = await service.GetIssueAsync(Guid.NewGuid());
        Assert.Equal("Log of sales is 91% full ($TAG_Missing_NOT_FOUND$)", resolved!.Description);

        issue.Description = "Log of $Database$";
        // Evaluation data that does not parse as JSON leaves the description unchanged, tokens
        // included, and throws nothing.
        issue.EvaluationResultData = "{not json";
        Assert.Equal("Log of $Database$", (await service.GetIssueAsync(Guid.NewGuid()))!.Description);
    }

    [Fact]
    public async Task IssueAttachment_WithoutAGraphIsTheShippedPlaceholder()
    {
        var (service, repo) = Issues();
        // An attachment with default properties has no graph to render.
        repo.Handlers["GetEvaluationAttachmentAsync"] = _ => new PolicyEvaluationAttachment();

        var bytes = await service.GetIssueAttachmentIfPresentAsync(new Issue { EvaluationResultId = Guid.NewGuid() }, "UTC");

        // The first four bytes must be the start of the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, bytes![..4]);
        // An issue without an EvaluationResultId gets no attachment.
        Assert.Null(await service.GetIssueAttachmentIfPresentAsync(new Issue(), "UTC"));
    }

    [Fact]
    public async Task Excel_InventoryExportedAndImportedBackUpdatesTheMatchingDatabases()
    {
        var stored = new Dictionary<string, InventoryItem>
        {
            ["SQL01/sales"] = new() { Server = "SQL01", Name = "sales" },
            ["SQL01/hr"] = new() { Server = "SQL01", Name = "hr" },
        };
        var updated = new List<InventoryItem>();
        var repo = Fake<IInventoryRepository>.Create();
        // Items are looked up by the server and name passed as the second and third arguments, so
        // "SQL02/unknown" finds nothing.
        repo.Handlers["GetInventoryItemAsync"] = a => stored.GetValueOrDefault($"{a[1]}/{a[2]}");
        repo.Handlers["UpdateAsync"] = a => { updated.Add((InventoryItem)a[0]!); return Task.CompletedTask; };
        var inventory = new InventoryService(repo.Object, Fake<IInventoryCategoryRepository>.Create().Object, Fake<IServerGroupsRepository>.Create().Object);
        // Only the inventory service is supplied, because the inventory export and import paths
        // are all that this test uses.
        var excel = new ExcelGeneratorService(NullLogger<ExcelGeneratorService>.Instance, null!, null!, inventory);

        var workbook = await excel.GenerateInventoryExcel(new[]
        {
            new InventoryItem { Server = "SQL01", Name = "sales", Size = 1024.5, Description = "Orders", ITContact = "it@acme.example", Vendor = "Acme", Tags = new() { "prod", "eu" } },
            new InventoryItem { Server = "SQL02", Name = "unknown", Description = "not in the inventory" },
        });

        // Of the two exported rows, only SQL01/sales matches a stored item, so exactly one update
        // follows.
        Assert.True(await excel.ImportInventoryExcel(new MemoryStream(workbook)));
        var sales = Assert.Single(updated);
        // The stored object itself is changed and updated, not a copy, and it takes the sheet's
        // description, contact, vendor and tags in order.
        Assert.Same(stored["SQL01/sales"], sales);
        Assert.Equal("Orders", sales.Description);
        Assert.Equal("it@acme.example", sales.ITContact);
        Assert.Equal("Acme", sales.Vendor);
        Assert.Equal(new[] { "prod", "eu" }, sales.Tags);

        // A workbook exported from an empty issue list is rejected by the inventory import, which
        // returns false.
        Assert.False(await excel.ImportInventoryExcel(new MemoryStream(await excel.GenerateIssuesExcel(Array.Empty<Issue>()))));
    }

    [Fact]
    public async Task Excel_InstancesImportedOverAStoredInstanceUpdateIt_ButKeepItsCredentials()
    {
        var agent = new ServerAgent { Id = Guid.NewGuid(), Name = "agent1" };
        var group = new ServerGroup { Id = Guid.NewGuid(), Name = "Prod" };
        var stored = new Server { Id = Guid.NewGuid(), Name = "SQL01", Description = "old", ConnectionStringText = "Data Source=SQL01;User ID=app;Password=secret" };
        var servers = Fake<IServersService>.Create();
        servers.Handlers["GetServersAsync"] = _ => new[]
        {
            new Server { Name = "SQL01", Description = "Orders", AgentId = agent.Id, GroupName = "Prod", Tags = new() { "prod", "eu" }, ConnectionStringText = stored.ConnectionStringText }
        }.AsEnumerable();
        servers.Handlers["GetAgentAsync"] = _ => agent;
        servers.Handlers["GetServerByNameAsync"] = _ => stored;
        servers.Handlers["GetGroupsAsync"] = _ => new[] { group }.AsEnumerable();
        var excel = new ExcelGeneratorService(NullLogger<ExcelGeneratorService>.Instance, servers.Object, Fake<IAgentCommandService>.Create().Object, null!);

        // The instance export is read back; the import finds the stored server by name, the agent
        // and the group "Prod".
        Assert.True(await excel.ImportInstancesExcel(new MemoryStream(await excel.GenerateInstancesExcel()), "acme"));
        // Exactly one UpdateServerAsync call is made, and it receives the stored instance.
        Assert.Same(stored, Assert.Single(servers.Calls, c => c.Name == "UpdateServerAsync").Args[0]);
        // GroupId comes from matching the row's group name "Prod" to the stored group's Id.
        Assert.Equal(("Orders", agent.Id, (Guid?)group.Id), (stored.Description, stored.AgentId, stored.GroupId));
        Assert.Equal(new[] { "prod", "eu" }, stored.Tags);
        // After the import the stored connection string still holds its user and password.
        Assert.Equal("Data Source=SQL01;User ID=app;Password=secret", stored.ConnectionStringText);
    }

    [Fact]
    public async Task PredicatePreview_LeavesTheOrganizationsEncryptionAsSet()
    {
        var org = new Organization { Id = 3, Name = "acme", SqlDBConnectionKey = "Server=127.0.0.1,1;Database=org;User ID=sa;Password=x;Encrypt=Mandatory;Connect Timeout=2;ConnectRetryCount=0" };
        var orgs = Fake<IOrganizationsRepository>.Create();
        orgs.Handlers["GetAsync"] = _ => org;
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:DefaultConnection"] = org.SqlDBConnectionKey }).Build();
        var service = new PredicateService(Fake<IPredicateRepository>.Create().Object, orgs.Object, NullLogger<PredicateService>.Instance, config);

        // The preview is expected to fail with SqlException once it tries to connect.
        await Assert.ThrowsAsync<SqlException>(() => service.PreviewPredicateAsync(Guid.NewGuid(), 3, new BasicPredicate()));
        // Even after the failure, the organization's connection settings still require encryption.
        Assert.Equal(SqlConnectionEncryptOption.Mandatory, org.SqlConnectionInfo.Encrypt);
    }
}
