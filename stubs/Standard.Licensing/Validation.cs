// Stand-in for Standard.Licensing.Validation (see License.cs): the validation chain that
// EfLicenseService builds. Every check that throws counts as a failure.
namespace Standard.Licensing.Validation;

public interface IValidationFailure
{
    string Message { get; }
}

public interface IStartValidationChain
{
    /// <summary>Fails when the licence expired before <paramref name="now"/>.</summary>
    IValidationChain ExpirationDate(DateTime now);

    /// <summary>Fails unless the licence is signed by the key (base64 SubjectPublicKeyInfo).</summary>
    IValidationChain Signature(string publicKey);
}

public interface IValidationChain
{
    IStartValidationChain And();

    IEnumerable<IValidationFailure> AssertValidLicense();
}

internal sealed record ValidationFailure(string Message) : IValidationFailure;

internal sealed class ValidationChain : IStartValidationChain, IValidationChain
{
    private readonly License _license;
    private readonly List<Func<string?>> _checks = new();

    public ValidationChain(License license) => _license = license;

    public IValidationChain ExpirationDate(DateTime now)
    {
        _checks.Add(() => _license.Expiration < now.ToUniversalTime() ? "Platnost licence vypršela." : null);
        return this;
    }

    public IValidationChain Signature(string publicKey)
    {
        _checks.Add(() => _license.VerifySignature(publicKey) ? null : "Podpis licence je neplatný.");
        return this;
    }

    public IStartValidationChain And() => this;

    public IEnumerable<IValidationFailure> AssertValidLicense()
    {
        foreach (var check in _checks)
        {
            string? message;
            try { message = check(); }
            catch (Exception ex) { message = $"Licenci nelze ověřit: {ex.Message}"; }
            if (message != null) yield return new ValidationFailure(message);
        }
    }
}
