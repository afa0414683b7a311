// Stand-in of nopCommerce's admin sign-in and anti-forgery attributes (Nop.Web.Framework.Controllers): the stand-in admin is signed in, so they only mark the action.
namespace Nop.Web.Framework.Controllers;

/// <summary>Marks an action or controller of the admin area (the stand-in admin is always signed in).</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public sealed class AuthorizeAdminAttribute : Attribute
{
}

/// <summary>Marks an admin action whose posts carry an anti-forgery token (anti-forgery is stood in: nothing is checked).</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public sealed class AdminAntiForgeryAttribute : Attribute
{
}
