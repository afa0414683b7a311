/*
 * Runs the Customers step against profiles read from profiles.json in ApiStandIn.DataFolder,
 * temporarily extended with two more profiles. The tests check the resulting customers, roles,
 * addresses, passwords, newsletter subscriptions and queued recovery mails. EditProfiles rewrites
 * that shared file and returns its previous text, which each test writes back in a finally block
 * so later tests see the unchanged data. The second test also drives the scheduled-task host
 * directly to run the watchdog that mails pending password recoveries in batches.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Core.Domain.Customers;
using Nop.Services.Customers;
using Nop.Services.Security;
using Nop.Web.Host;
using Xunit;

namespace SquarespaceMigrationToolkit.Tests;

/// <summary>Issue 7: profiles become customers and subscriptions; the watchdog mails the pending password recoveries.</summary>
public class CustomerTests
{
    /// <summary>A guest checkout without an e-mail and one with a mistyped e-mail, added to the stand-in's copy of the store.</summary>
    private static readonly string[] ExtraProfiles =
    [
        """{ "id": "prof-pos", "firstName": "Hedy", "lastName": "Lamarr", "email": null, "hasAccount": false, "isCustomer": true, "createdOn": "2025-01-14T09:00:00.000Z", "acceptsMarketing": false, "address": null, "transactionsSummary": { "orderCount": 1 } }""",
        """{ "id": "prof-typo", "firstName": "Emmy", "lastName": "Noether", "email": "not-an-email", "hasAccount": false, "isCustomer": true, "createdOn": "2025-01-15T09:00:00.000Z", "acceptsMarketing": true, "address": null, "transactionsSummary": { "orderCount": 1 } }"""
    ];

    /// <summary>
    /// One file shared by every test; an edit persists until it is written back.
    /// </summary>
    private static string ProfilesFile => Path.Combine(ApiStandIn.DataFolder, "profiles.json");

    /// <summary>Changes the stand-in's profiles; returns the file's text to restore.</summary>
    private static string EditProfiles(Action<JsonArray> edit)
    {
        // The raw text is kept so the caller can restore the file exactly, not a reserialized
        // copy.
        var text = File.ReadAllText(ProfilesFile);
        var profiles = JsonNode.Parse(text)!.AsArray();
        edit(profiles);
        // ToJsonString writes compact JSON, so the file's layout changes until the saved text is
        // restored.
        File.WriteAllText(ProfilesFile, profiles.ToJsonString());
        return text;
    }

    private static void AddExtraProfiles(JsonArray profiles)
    {
        foreach (var profile in ExtraProfiles)
            profiles.Add(JsonNode.Parse(profile));
    }

    /// <summary>
    /// Convert.ToString turns both long and string cells into strings, so counts compare as text,
    /// for example "4".
    /// </summary>
    private static List<string> Column(HostFactory host, string sql) =>
        host.Query(sql).Select(row => Convert.ToString(row[0])).ToList();

    private static JsonElement Step(JsonElement status) =>
        status.GetProperty("steps").EnumerateArray().Single(step => step.GetProperty("name").GetString() == "Customers");

    [Fact]
    public async Task ImportMakesCustomersWithRolesAddressPasswordAndSubscriptionsAndUpdatesOnTheSecondRun()
    {
        using var host = new HostFactory();
        var original = EditProfiles(AddExtraProfiles);
        try
        {
            await host.ConfigureAsync(s =>
            {
                s.PasswordMode = PasswordMode.FixedPasswordFromSetting;
                s.FixedPassword = "Harbor-2025!";
                s.DefaultCustomerRoleSystemName = "Wholesale";
                // Every imported customer should get Registered plus both configured roles.
                s.ExtraCustomerRoleSystemName = "Squarespace";
            });
            var first = Step(await host.RunStepsAsync(MigrationStepType.Customers));
            Assert.Equal(0, first.GetProperty("failed").GetInt32());

            // the subscriber-only profile is only a subscription; no e-mail and an invalid e-mail give guests with a placeholder
            const string customers = "select Email from Customer where Id > 1 order by Email";
            // Id > 1 skips the customer row that exists before the import. The subscriber-only
            // profile becomes no customer, and the two extra profiles get placeholder e-mails
            // built from their profile ids.
            Assert.Equal(["ada@example.com", "alan@example.com", "grace@example.com",
                "squarespace-prof-pos@squarespace.invalid", "squarespace-prof-typo@squarespace.invalid"], Column(host, customers));
            Assert.Equal(["ada@example.com", "mary@example.com"], Column(host, "select Email from NewsLetterSubscription order by Email"));
            // The mistyped address is recorded in a log entry with LogLevelId 20.
            Assert.Single(host.Query("select Id from SquarespaceMigrationLog where LogLevelId = 20 and Message like '%not-an-email%'"));
            Assert.Equal(["Hedy Lamarr"], Column(host, "select FirstName || ' ' || LastName from Customer where Email like '%prof-pos%'"));

            // Five customers times three roles: each role is counted 5 times.
            Assert.Equal(["Registered 5", "Squarespace 5", "Wholesale 5"], Column(host,
                "select r.SystemName || ' ' || count(*) from CustomerCustomerRoleMapping m join CustomerRole r on r.Id = m.CustomerRoleId " +
                "where m.CustomerId > 1 group by r.SystemName order by r.SystemName"));
            Assert.Equal(["Ada Lovelace 12 Harbor St Portland ME US 04101"], Column(host,
                "select a.FirstName || ' ' || a.LastName || ' ' || a.Address1 || ' ' || a.City || ' ' || s.Abbreviation || ' ' || c.TwoLetterIsoCode || ' ' || a.ZipPostalCode " +
                "from Customer u join Address a on a.Id = u.BillingAddressId join StateProvince s on s.Id = a.StateProvinceId join Country c on c.Id = a.CountryId where u.Email = 'ada@example.com'"));

            // The fixed password is hashed with the stored salt and the configured format. A
            // matching hash proves it was set, and MustChangePassword must be false.
            var passwordOk = await host.WithScopeAsync(async sp =>
            {
                var customerService = sp.GetRequiredService<ICustomerService>();
                var ada = await customerService.GetCustomerByEmailAsync("ada@example.com");
                var password = await customerService.GetCurrentPasswordAsync(ada.Id);
                var hash = sp.GetRequiredService<IEncryptionService>().CreatePasswordHash("Harbor-2025!", password.PasswordSalt,
                    sp.GetRequiredService<CustomerSettings>().HashedPasswordFormat);
                return !ada.MustChangePassword && hash == password.Password;
            });
            Assert.True(passwordOk);

            // a second run updates the changed profile and duplicates nothing
            EditProfiles(profiles =>
            {
                var ada = profiles.Single(p => (string)p!["id"] == "prof-ada")!;
                ada["lastName"] = "King";
                ada["address"]!["address1"] = "14 Harbor St";
            });
            // The second run reports exactly one update, for the edited profile.
            var second = Step(await host.RunStepsAsync(MigrationStepType.Customers));
            Assert.Equal(1, second.GetProperty("updated").GetInt32());
            Assert.Equal(5, Column(host, customers).Count);
            Assert.Equal(["King"], Column(host, "select LastName from Customer where Email = 'ada@example.com'"));
            // The map row's ExtraJson keeps the profile's newsletter flag.
            Assert.Contains("\"newsletter\":true", Column(host, "select ExtraJson from SquarespaceMigrationMap where SourceKey = 'profile:prof-ada'").Single());
            Assert.Equal(["14 Harbor St"], Column(host, "select a.Address1 from Customer u join Address a on a.Id = u.BillingAddressId where u.Email = 'ada@example.com'"));
            // Expected "2 2 15 5": two addresses, two subscriptions, 15 role mappings (5 × 3) and
            // five passwords, so nothing was duplicated.
            Assert.Equal(["2 2 15 5"], Column(host, "select (select count(*) from Address) || ' ' || (select count(*) from NewsLetterSubscription) || ' ' || " +
                "(select count(*) from CustomerCustomerRoleMapping where CustomerId > 1) || ' ' || (select count(*) from CustomerPassword where CustomerId > 1)"));
        }
        finally
        {
            File.WriteAllText(ProfilesFile, original);
        }
    }

    [Fact]
    public async Task WatchdogMailsPendingRecoveriesOfCustomersWithOrdersInBatchesAndOnce()
    {
        using var host = new HostFactory();
        var original = EditProfiles(AddExtraProfiles);
        try
        {
            await host.ConfigureAsync(s =>
            {
                s.PasswordMode = PasswordMode.RandomPasswordAndQueuePasswordRecovery;
                s.SendPasswordRecoveryOnlyToCustomersWithOrders = true;
                s.ImportNonCustomerProfiles = true;
                s.ImportCustomersWithoutEmailAsGuests = false;
                s.AllowInvalidEmails = true;
                // Profiles without an e-mail are skipped rather than imported as guests, the
                // mistyped address is kept as typed, and the watchdog sends at most two recoveries
                // per run.
                s.PasswordRecoveryBatchSize = 2;
            });
            await host.RunStepsAsync(MigrationStepType.Customers);

            // the profile without orders is a customer but gets no mail; the one without an e-mail is skipped
            Assert.Equal(["ada@example.com", "alan@example.com", "grace@example.com", "mary@example.com", "not-an-email"],
                Column(host, "select Email from Customer where Id > 1 order by Email"));
            const string pending = "select count(*) from GenericAttribute where Key = 'Squarespace.PasswordRecoveryPending'";
            // Four customers are flagged as pending, because the customer without orders gets no
            // flag.
            Assert.Equal(["4"], Column(host, pending));

            // The ScheduleTaskHost is taken from the hosted services so the tests can run due
            // tasks on demand.
            var tasks = host.Services.GetServices<IHostedService>().OfType<ScheduleTaskHost>().Single();
            async Task RunWatchdogAsync()
            {
                // Clearing LastStartUtc makes every task due again, so two back-to-back runs both
                // execute.
                host.Query("update ScheduleTask set LastStartUtc = null");
                await tasks.RunDueTasksAsync();
            }

            await RunWatchdogAsync();
            Assert.Equal(["2"], Column(host, pending));
            await RunWatchdogAsync();
            // With a batch size of two, the four pending flags go 4, then 2, then 0.
            Assert.Equal(["0"], Column(host, pending));

            // the invalid e-mail gets no mail; each mail carries its customer's recovery token
            const string mails = "select q.\"To\" || ' ' || (q.Body like '%token=' || g.Value || '%') from QueuedEmail q join Customer c on c.Email = q.\"To\" " +
                "join GenericAttribute g on g.EntityId = c.Id and g.KeyGroup = 'Customer' and g.Key = 'PasswordRecoveryToken' order by q.\"To\"";
            // Only three mails exist: the mistyped address was cleared from pending but got no
            // mail.
            Assert.Equal(["ada@example.com 1", "alan@example.com 1", "grace@example.com 1"], Column(host, mails));

            await host.RunStepsAsync(MigrationStepType.Customers);
            await RunWatchdogAsync();
            // Running the import and the watchdog again leaves the mail count at three, so
            // already-mailed customers are not queued again.
            Assert.Equal(3, Column(host, "select Id from QueuedEmail").Count);
        }
        finally
        {
            File.WriteAllText(ProfilesFile, original);
        }
    }
}
