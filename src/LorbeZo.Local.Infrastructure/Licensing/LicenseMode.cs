/*
 * Switches licensing between a development setting and an enforced setting.
 */
namespace LorbeZo.Local.Infrastructure.Licensing;

public enum LicenseMode
{
    Development,
    Enforced
}
