// Stand-in of nopCommerce's workflow message service (Nop.Services.Messages): the message is queued as a QueuedEmail row
// (the host's outbox); nothing is sent.
using System.Net;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Data;
using Nop.Services.Common;

namespace Nop.Services.Messages;

/// <summary>Queues the store's e-mails.</summary>
public interface IWorkflowMessageService
{
    /// <summary>
    /// Queues the password recovery e-mail (with the link holding the customer's recovery token) to the customer; the
    /// stand-in has one (English) text, so the language doesn't change it.
    /// </summary>
    /// <returns>The ids of the queued e-mails; none when the customer has no e-mail address</returns>
    Task<IList<int>> SendCustomerPasswordRecoveryMessageAsync(Customer customer, int languageId);
}

/// <summary>Workflow message service over the QueuedEmail table.</summary>
public class WorkflowMessageService : IWorkflowMessageService
{
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly IRepository<QueuedEmail> _queuedEmailRepository;
    protected readonly IStoreContext _storeContext;

    public WorkflowMessageService(IGenericAttributeService genericAttributeService,
        IRepository<QueuedEmail> queuedEmailRepository,
        IStoreContext storeContext)
    {
        _genericAttributeService = genericAttributeService;
        _queuedEmailRepository = queuedEmailRepository;
        _storeContext = storeContext;
    }

    /// <summary>Puts an e-mail in the outbox and returns its id.</summary>
    protected virtual async Task<int> QueueEmailAsync(string to, string toName, string subject, string body)
    {
        var email = new QueuedEmail
        {
            To = to,
            ToName = toName,
            Subject = subject,
            Body = body,
            CreatedOnUtc = DateTime.UtcNow
        };

        await _queuedEmailRepository.InsertAsync(email);

        return email.Id;
    }

    public virtual async Task<IList<int>> SendCustomerPasswordRecoveryMessageAsync(Customer customer, int languageId)
    {
        ArgumentNullException.ThrowIfNull(customer);

        if (string.IsNullOrWhiteSpace(customer.Email))
            return new List<int>();

        var store = await _storeContext.GetCurrentStoreAsync();
        var token = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.PasswordRecoveryTokenAttribute);
        var storeUrl = (store.Url ?? string.Empty).TrimEnd('/') + "/";
        var link = $"{storeUrl}passwordrecovery/confirm?token={WebUtility.UrlEncode(token)}&guid={customer.CustomerGuid}";
        var name = $"{customer.FirstName} {customer.LastName}".Trim();

        var subject = $"{store.Name}. Password recovery";
        var body = $"<p>Hello {WebUtility.HtmlEncode(string.IsNullOrEmpty(name) ? customer.Email : name)},</p>"
            + $"<p>To change your password <a href=\"{WebUtility.HtmlEncode(link)}\">click here</a>.</p>"
            + $"<p>{WebUtility.HtmlEncode(store.Name)}</p>";

        return new List<int> { await QueueEmailAsync(customer.Email, name, subject, body) };
    }
}
