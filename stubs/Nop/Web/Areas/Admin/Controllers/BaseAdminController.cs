// Stand-in of nopCommerce's admin controller base (Nop.Web.Areas.Admin.Controllers): puts a controller in the admin area.
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;

namespace Nop.Web.Areas.Admin.Controllers;

/// <summary>
/// Base of the admin area's controllers: reached through the host's conventional route
/// <c>{area}/{controller}/{action}/{id?}</c> with area "Admin".
/// </summary>
[Area(AreaNames.ADMIN)]
[AuthorizeAdmin]
[AdminAntiForgery]
public abstract class BaseAdminController : Controller
{
}
