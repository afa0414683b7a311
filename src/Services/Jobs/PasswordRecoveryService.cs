/*
 * Sends password recovery emails in batches to customers marked by a pending generic attribute.
 * SendPendingAsync reads the pending markers, checks whether each customer is eligible, stores a
 * fresh recovery token and then sends the email through the workflow message service. A sent
 * timestamp records success, so a customer is not emailed twice. A marker is removed once handled,
 * but stays in place when sending throws or produces no messages.
 */
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;

public class PasswordRecoveryService
{
    protected readonly ICustomerService _customerService;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILanguageService _languageService;
    protected readonly ILogger _logger;
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
    protected readonly IWorkflowMessageService _workflowMessageService;

    public PasswordRecoveryService(ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        ILanguageService languageService,
        ILogger logger,
        IRepository<GenericAttribute> genericAttributeRepository,
        IWorkflowMessageService workflowMessageService)
    {
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _languageService = languageService;
        _logger = logger;
        _genericAttributeRepository = genericAttributeRepository;
        _workflowMessageService = workflowMessageService;
    }

    public virtual async Task<int> SendPendingAsync(int batchSize)
    {
        var key = SquarespaceMigrationDefaults.PasswordRecoveryPendingAttribute;

        // Ordering by Id makes each run take the oldest markers first. Math.Max makes a batchSize
        // of 0 or less still take one marker.
        var pendingAttributes = await _genericAttributeRepository.Table
            .Where(attribute => attribute.KeyGroup == nameof(Customer)
                && attribute.Key == key)
            .OrderBy(attribute => attribute.Id)
            .Take(Math.Max(1, batchSize))
            .ToListAsync();

        if (!pendingAttributes.Any())
        return 0;

        // A customer with no language of their own gets the first language returned, or 0 if there
        // are none.
        var defaultLanguageId = (await _languageService.GetAllLanguagesAsync()).FirstOrDefault()?.Id ?? 0;
        var sent = 0;

        foreach (var attribute in pendingAttributes)
        {
            var customer = await _customerService.GetCustomerByIdAsync(attribute.EntityId);
            // A customer who is missing, deleted, inactive, not required to change password,
            // without a valid email, on the placeholder domain or already sent is ineligible.
            // Their marker is still deleted below.
            var eligible = customer is not null
                && !customer.Deleted
                && customer.Active
                && customer.MustChangePassword
                && CommonHelper.IsValidEmail(customer.Email)
                && !customer.Email.EndsWith(string.Concat("@", SquarespaceMigrationDefaults.PlaceholderEmailDomain), StringComparison.OrdinalIgnoreCase)
                && (await _genericAttributeService.GetAttributeAsync<DateTime?>(customer, SquarespaceMigrationDefaults.PasswordRecoverySentAttribute)).HasValue is false;

            if (eligible)
            {
                try
                {
                    // The token and its UTC generation time are saved before the send, and a later
                    // retry overwrites both.
                    await _genericAttributeService.SaveAttributeAsync(customer!, NopCustomerDefaults.PasswordRecoveryTokenAttribute, Guid.NewGuid().ToString());
                    await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.PasswordRecoveryTokenDateGeneratedAttribute, DateTime.UtcNow);

                    var sentMessages = await _workflowMessageService.SendCustomerPasswordRecoveryMessageAsync(customer, customer.LanguageId ?? defaultLanguageId);

                    // When no messages come back, the loop stops, so this marker and all later
                    // markers stay for the next call.
                    if (sentMessages.Any())
                    {
                        await _genericAttributeService.SaveAttributeAsync(customer, SquarespaceMigrationDefaults.PasswordRecoverySentAttribute, DateTime.UtcNow);
                        sent++;
                    }
                    else
                    {
                        await _logger.WarningAsync($"{SquarespaceMigrationDefaults.SystemName}: password recovery email was not sent.");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    await _logger.ErrorAsync($"{SquarespaceMigrationDefaults.SystemName}: failed to send password recovery email for customer {customer!.Id}: {ex.Message}", ex, customer);
                    // Skipping the deletion keeps the marker, so this customer is retried on a
                    // later run.
                    continue;
                }
            }

            await _genericAttributeService.DeleteAttributeAsync(attribute);
        }

        // Counts customers actually emailed, not markers processed.
        return sent;
    }
}
