using System.Security.Cryptography;

namespace RalteTor.Edge.Core;

/// <summary>
/// Verifies that a local update package came from the real publisher.
/// </summary>
public interface IUpdateSignatureVerifier
{
    bool Verify(byte[] packageBytes, string signatureBase64);
}

/// <summary>Refuses every package.</summary>
public sealed class StubSignatureVerifier : IUpdateSignatureVerifier
{
    public bool Verify(byte[] packageBytes, string signatureBase64) => false;
}

/// <summary>
/// RSA / SHA-256 / PKCS#1 v1.5 verification against a PEM public key.
/// </summary>
public sealed class RsaSignatureVerifier : IUpdateSignatureVerifier
{
    private readonly byte[] _publicKeyDer;

    public RsaSignatureVerifier(string publicKeyPem)
    {
        using var rsa = RSA.Create();
        // A PEM that cannot be parsed throws here, so construction fails.
        rsa.ImportFromPem(publicKeyPem);
        // Only the DER public key is kept, and each call to Verify imports it into a new RSA
        // instance that is disposed afterwards.
        _publicKeyDer = rsa.ExportSubjectPublicKeyInfo();
    }

    public bool Verify(byte[] packageBytes, string signatureBase64)
    {
        // An empty package, a blank signature or Base64 that cannot be decoded returns false
        // rather than throwing.
        if (packageBytes.Length == 0 || string.IsNullOrWhiteSpace(signatureBase64)) return false;
        byte[] sig;
        try { sig = Convert.FromBase64String(signatureBase64); }
        catch (FormatException) { return false; }

        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(_publicKeyDer, out _);
        // The signature must be RSA PKCS#1 v1.5 over the SHA-256 hash of the whole package.
        return rsa.VerifyData(packageBytes, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
