// Stands in for nopCommerce's settings marker interface (Nop.Core.Configuration).
namespace Nop.Core.Configuration;

/// <summary>Marks a class whose public properties are stored as settings.</summary>
public interface ISettings
{
}
