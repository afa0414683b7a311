// Stand-in of nopCommerce's model validators (Nop.Web.Framework.Validators): the validator base and the rule helpers that take awaited texts and checks.
using FluentValidation;

namespace Nop.Web.Framework.Validators;

/// <summary>Base of the host's model validators.</summary>
public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel> where TModel : class
{
}

public static class ValidatorExtensions
{
    /// <summary>Sets the rule's message to the text the task gives (e.g. a locale resource), formatted with <paramref name="args"/>.</summary>
    public static IRuleBuilderOptions<T, TProperty> WithMessageAwait<T, TProperty>(this IRuleBuilderOptions<T, TProperty> ruleBuilder,
        Task<string> message, params object[] args)
    {
        ArgumentNullException.ThrowIfNull(message);

        return ruleBuilder.WithMessage(_ =>
        {
            var text = message.GetAwaiter().GetResult();

            return args is { Length: > 0 } ? string.Format(text, args) : text;
        });
    }

    /// <summary>
    /// A rule that holds when the async check is true. It runs synchronously, since MVC's automatic validation
    /// validates synchronously.
    /// </summary>
    public static IRuleBuilderOptions<T, TProperty> MustAwait<T, TProperty>(this IRuleBuilder<T, TProperty> ruleBuilder,
        Func<T, TProperty, Task<bool>> predicate)
    {
        ArgumentNullException.ThrowIfNull(predicate);

        return ruleBuilder.Must((model, property) => predicate(model, property).GetAwaiter().GetResult());
    }
}
