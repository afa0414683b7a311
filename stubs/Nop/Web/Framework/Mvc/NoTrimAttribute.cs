// Stand-in of nopCommerce's NoTrim attribute (Nop.Web.Framework.Mvc): a string property so marked is bound untrimmed.
namespace Nop.Web.Framework.Mvc;

/// <summary>
/// Marks a string property that the host's model binder (<see cref="ModelBinding.NopModelBinderProvider"/>) must not trim.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class NoTrimAttribute : Attribute
{
}
