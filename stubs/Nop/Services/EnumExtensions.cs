// Stand-in of nopCommerce's enum extensions (Nop.Services): an enum's values as a select list with localized texts.
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services;

/// <summary>Enum helpers.</summary>
public static class EnumExtensions
{
    /// <summary>
    /// The values of the enum as select list items (value: the number, text: the localized name), the given value selected
    /// when <paramref name="markCurrentAsSelected"/>.
    /// </summary>
    public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
        int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct
    {
        if (!typeof(TEnum).IsEnum)
            throw new ArgumentException("An Enumeration type is required.", nameof(enumObj));

        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        var items = new List<SelectListItem>();

        foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
        {
            var number = Convert.ToInt32(value);
            if (valuesToExclude?.Contains(number) == true)
                continue;

            items.Add(new SelectListItem
            {
                Value = number.ToString(),
                Text = useLocalization ? await localizationService.GetLocalizedEnumAsync(value) : value.ToString()
            });
        }

        return new SelectList(items, nameof(SelectListItem.Value), nameof(SelectListItem.Text),
            markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
    }
}
