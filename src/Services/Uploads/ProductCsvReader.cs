/*
 * Turns a product CSV export into a CsvCatalog. ReadRecords splits the text into records, and Read
 * treats the first record as the header, mapping each NormalizeHeader result to its column index.
 * Each later record joins the product for its action product ID, or the current product when the
 * ID is blank, and adds a CsvVariant when it carries any identity or a price. Product-level fields
 * keep the first non-blank value seen across that product's rows. The ByPageAndUrl lookup is
 * filled only after every record has been read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;

public class ProductCsvReader
{
    /// <summary>
    /// Normalizes a CSV column header: lower-cased, all non letter/digit characters removed and
    /// any characters inside square brackets dropped entirely.
    /// </summary>
    public static string NormalizeHeader(string header)
    {
        if (string.IsNullOrEmpty(header))
            return string.Empty;

        var sb = new StringBuilder(header.Length);
        var inBrackets = false;
        // Trimming before removing a leading U+FEFF strips a byte-order mark that reached the
        // first header. For example, "Product Name [Required]" becomes "productname". An unclosed
        // '[' drops the rest of the header.
        var normalized = header.Trim().TrimStart('\uFEFF').ToLowerInvariant();

        for (var i = 0; i < normalized.Length; i++)
        {
            var c = normalized[i];

            if (c == '[')
            {
                inBrackets = true;
                continue;
            }

            if (c == ']')
            {
                inBrackets = false;
                continue;
            }

            // char.IsLetterOrDigit also accepts non-ASCII letters, so those letters stay in the
            // key.
            if (!inBrackets && char.IsLetterOrDigit(c))
                sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// RFC-4180 record reader: quoted fields, escaped quotes ("") and newlines inside
    /// quoted fields are handled correctly. Yields one record at a time.
    /// </summary>
    public static IEnumerable<IList<string>> ReadRecords(TextReader reader)
    {
        var record = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;
        // quoteSeen records a '"' read inside a quoted field. The next character decides whether
        // it was an escaped quote or the closing quote.
        var quoteSeen = false;
        var anyContent = false;

        int ch;

        while ((ch = reader.Read()) >= 0)
        {
            var c = (char)ch;

            if (inQuotes)
            {
                if (quoteSeen)
                {
                    quoteSeen = false;

                    if (c == '"')
                    {
                        // Escaped quote
                        field.Append('"');
                        continue;
                    }

                    // The closing quote has been consumed, so this character goes through the
                    // switch below. A comma or newline ends the field, and anything else is
                    // appended literally.
                    inQuotes = false;

                    // Fall through to process this non-quote char normally
                }
                else
                {
                    if (c == '"')
                    {
                        quoteSeen = true;
                    }
                    else
                    {
                        field.Append(c);
                    }

                    continue;
                }
            }

            switch (c)
            {
                // A quote opens quoted mode only at the start of a field. A quote in the middle of
                // a field reaches the default branch and is kept as text.
                case '"' when field.Length == 0:
                    inQuotes = true;
                    anyContent = true;
                    break;

                case ',':
                    record.Add(field.ToString());
                    field.Clear();
                    anyContent = true;
                    break;

                case '\n':
                    record.Add(field.ToString());
                    field.Clear();

                    // A blank line produces a record with one empty field, and that record is not
                    // yielded.
                    if (record.Count > 1 || record[0].Length > 0)
                        yield return record;

                    // A new list is created after each yield, so a caller may keep a yielded
                    // record without it being cleared or reused.
                    record = [];
                    anyContent = false;
                    break;

                // Outside quotes every '\r' is dropped, while inside quotes it is kept by the
                // append above. CRLF line endings therefore behave like LF.
                case '\r':
                    // Ignored; newline handling is driven by '\n'
                    break;

                default:
                    field.Append(c);
                    anyContent = true;
                    break;
            }
        }

        // Flushes a final record that has no trailing newline, including one cut off inside an
        // open quote. Text ending in "\n" leaves all three conditions false, so no extra empty
        // record is produced.
        if (anyContent || field.Length > 0 || record.Count > 0)
        {
            record.Add(field.ToString());

            if (record.Count > 1 || record[0].Length > 0)
                yield return record;
        }
    }

    protected static IList<string> SplitList(string value)
    {
        // Example: "Red, red ,Blue" becomes ["Red", "Blue"]. The first spelling of a
        // case-insensitive duplicate is the one kept.
        return string.IsNullOrWhiteSpace(value)
            ? []
            : value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Normalizes a category value such as "Anatomy/Art" to a lower-cased path rooted at "/".
    /// </summary>
    public static string NormalizeCategoryPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Example: " Anatomy / Art/ " becomes "/anatomy/art". A value such as "//" has no segments
        // left and yields null.
        var segments = value.Trim().Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(segment => segment.ToLowerInvariant()).ToList();

        return segments.Any() ? "/" + string.Join("/", segments) : null;
    }

    protected static bool? ParseBool(string value)
    {
        var normalized = value?.Trim().ToLowerInvariant();

        // Unrecognized or null input yields null. Because Read assigns with ??=, a later row can
        // still supply the value.
        return normalized switch
        {
            "yes" or "y" or "true" or "1" => true,
            "no" or "n" or "false" or "0" => false,
            _ => null
        };
    }

    protected static decimal? ParseDecimal(string value)
    {
        // NumberStyles.Number allows a sign and thousands separators but not a currency symbol.
        // "1,299.50" parses as 1299.50, while "$5" gives null.
        return decimal.TryParse(value?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var result)
            ? result
            : null;
    }

    public virtual CsvCatalog Read(Stream stream)
    {
        Dictionary<string, int> columns = null;
        // The StreamReader detects a byte-order mark, and disposing it also disposes the stream
        // that was passed in.
        using var reader = new StreamReader(stream, Encoding.UTF8, true);

        var catalog = new CsvCatalog();
        CsvProduct current = null;
        var recordIndex = 0;

        foreach (var record in ReadRecords(reader))
        {
            recordIndex++;

            if (columns == null)
            {
                // First record is the header row
                columns = new Dictionary<string, int>(StringComparer.Ordinal);

                // When two headers normalize to the same key, TryAdd keeps the first column's
                // index.
                for (var i = 0; i < record.Count; i++)
                    columns.TryAdd(NormalizeHeader(record[i]), i);

                // Accepts a header only if it has the action product ID column, or both the
                // product name and link columns.
                if (!columns.ContainsKey("actionproductid") && (!columns.ContainsKey("productname") || !columns.ContainsKey("link")))
                    throw new InvalidDataException("The CSV file does not contain the expected Squarespace headers.");

                continue;
            }

            string Value(params string[] names)
            {
                foreach (var name in names)
                {
                    // Names are tried in order. A record shorter than the header returns null for
                    // the missing columns.
                    if (columns.TryGetValue(name, out var index) && index < record.Count)
                        return record[index]?.Trim();
                }

                return null;
            }

            var productId = Value("actionproductid");

            // A new product begins when the action product ID changes; otherwise this
            // record is a continuation row carrying an additional variant.
            if (string.IsNullOrEmpty(productId) || current == null || !string.Equals(current.ProductId, productId, StringComparison.Ordinal))
            {
                // A product ID seen earlier, even several rows back, attaches this row to the
                // existing product rather than creating a new one.
                if (!string.IsNullOrEmpty(productId) && catalog.ByProductId.TryGetValue(productId, out var existing))
                {
                    current = existing;
                }
                else if (string.IsNullOrEmpty(productId))
                {
                    // Continuation row for the previous product, otherwise a product row without an ID
                    if (current != null)
                    {
                        // Stay on the current product
                    }
                    else if (!string.IsNullOrEmpty(Value("productname")))
                    {
                        // A product without an ID is not added to ByProductId. Once any product
                        // exists, every later ID-less row continues the current product, even if
                        // its name differs.
                        current = new CsvProduct { ProductId = string.Empty };
                        catalog.Products.Add(current);
                    }
                    else
                    {
                        // recordIndex also counts the header, so subtracting one gives the
                        // data-record number starting at 1.
                        catalog.Warnings.Add($"Record {recordIndex - 1}: product details could not be determined.");
                        continue;
                    }
                }
                else
                {
                    current = new CsvProduct { ProductId = productId };
                    catalog.Products.Add(current);
                    catalog.ByProductId[productId] = current;
                }
            }

            // With ??= only the first non-blank value is kept. Slugs are trimmed of '/' and
            // lower-cased, so "/Shop/" becomes "shop", which matches the lower-cased key that
            // CsvCatalog.Find builds.
            current.ProductType ??= NullIfEmpty(Value("producttype"));
            current.ProductPageSlug ??= NullIfEmpty(Value("productpage"))?.Trim('/').ToLowerInvariant();
            current.ProductUrlSlug ??= NullIfEmpty(Value("link"))?.Trim('/').ToLowerInvariant();
            current.Title ??= NullIfEmpty(Value("productname"));
            current.Visible ??= ParseBool(Value("visible"));

            foreach (var path in SplitList(Value("categoryassignments")).Select(NormalizeCategoryPath).Where(path => path != null))
            {
                // Paths are already lower-cased, so an ordinal check is enough to drop duplicates
                // across rows.
                if (!current.Categories.Contains(path, StringComparer.Ordinal))
                    current.Categories.Add(path);
            }

            foreach (var tag in SplitList(Value("tagslabels")))
            {
                if (!current.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
                    current.Tags.Add(tag);
            }

            // The customfields value is split on whitespace, and each piece is stored as an image
            // URL without duplicates.
            foreach (var url in (Value("customfields") ?? string.Empty).Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!current.ImageUrls.Contains(url, StringComparer.Ordinal))
                    current.ImageUrls.Add(url);
            }

            var variant = new CsvVariant
            {
                VariantId = NullIfEmpty(Value("variantid")),
                Sku = NullIfEmpty(Value("sku")),
                Price = ParseDecimal(Value("price")),
                SalePrice = ParseDecimal(Value("saleprice")),
                OnSale = ParseBool(Value("onsale")),
                Stock = NullIfEmpty(Value("stock"))
            };

            // Reads up to six option pairs. A pair is kept only when both its name and its value
            // are non-blank.
            for (var i = 1; i <= 6; i++)
            {
                var optionName = Value($"optionname{i}");
                var optionValue = Value($"optionvalue{i}");

                if (!string.IsNullOrWhiteSpace(optionName) && !string.IsNullOrWhiteSpace(optionValue))
                    variant.Options.Add((optionName, optionValue));
            }

            // Skip completely empty rows (no variant identity, no price)
            if (!string.IsNullOrEmpty(variant.VariantId) || !string.IsNullOrEmpty(variant.Sku) || variant.Options.Any() || variant.Price.HasValue)
                current.Variants.Add(variant);
        }

        // Thrown only when the stream yields no records at all. A file containing just a header
        // returns an empty catalog.
        if (columns == null)
            throw new InvalidDataException("The CSV file is empty.");

        // Composite lookup: page slug (when present) + url slug
        foreach (var product in catalog.Products.Where(product => !string.IsNullOrEmpty(product.ProductUrlSlug)))
        {
            // A missing page slug becomes an empty string in the key. TryAdd keeps the first
            // product listed for any duplicate key.
            var key = (product.ProductPageSlug ?? string.Empty, product.ProductUrlSlug);
            catalog.ByPageAndUrl.TryAdd(key, product);
        }

        return catalog;
    }

    protected static string NullIfEmpty(string value)
    {
        // Whitespace-only values count as missing, so the ??= assignments in Read skip them.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
