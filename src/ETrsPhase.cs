namespace Cyravo.Ngv.States
{
    /// <summary>
    /// Phase de la machine : bon fonctionnement, ralenti ou arrêt. Unknown is the default value.
    /// </summary>
    public enum ETrsPhase
    {
        Unknown,
        BonFonctionnement,
        Ralenti,
        Arret
    }
}
