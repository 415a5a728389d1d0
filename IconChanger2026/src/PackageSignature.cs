namespace IconChanger2026;

/// <summary>
/// The one HMAC-SHA256 key that signs and verifies packages (profile.json → signature.bin) in the
/// app, the builder and the preview, so a package made by one part opens in the others.
/// </summary>
internal static class PackageSignature
{
    internal static readonly byte[] Key = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
}
