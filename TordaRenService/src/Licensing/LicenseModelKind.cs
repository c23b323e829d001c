namespace TordaRen.Service.Licensing
{
    /// <summary>
    /// Sensor models a license can be issued for.
    /// </summary>
    public enum LicenseModelKind
    {
        Standard
    }
}
