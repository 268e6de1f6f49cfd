namespace Cyravo.Ngv.States
{
    /// <summary>
    /// Etat de la machine.
    /// </summary>
    public enum ETrsState
    {
        Unknown
    }
}
