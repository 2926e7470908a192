namespace Galdabex.Uranus.Framework.Infrastructure
{
    /// <summary>
    /// Banque (magasin) de certificats.
    /// </summary>
    public enum CertificateBank
    {
        CurrentUser,
        LocalMachine,
        Unknown
    }
}
