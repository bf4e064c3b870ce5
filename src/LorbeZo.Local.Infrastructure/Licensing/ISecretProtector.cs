/*
 * Contract for turning a secret into a protected string and back, where unprotecting may return
 * null instead of a value.
 */
namespace LorbeZo.Local.Infrastructure.Licensing;

public interface ISecretProtector
{
    string Protect(string secret);
    string? Unprotect(string protectedSecret);
}
