namespace Cyravo.Ngv.States
{
    /// <summary>
    /// Contexte d'utilisation de la machine. Unknown is the default value.
    /// </summary>
    public enum ETrsContext
    {
        Unknown,
        Production,
        Admin,
        Methodes,
        Essai,
        Maintenance,
        Pause,
        Unused
    }
}
