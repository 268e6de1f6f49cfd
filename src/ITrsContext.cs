namespace Cyravo.Ngv.States
{
    /// <summary>
    /// Contexte TRS en vigueur, tenu par Trs.
    /// </summary>
    public interface ITrsContext
    {
        ETrsContext GetTrsContext();

        bool IsProductionAllowed(Trs trs);

        /// <summary>
        /// Returns the context to move to, or null when the request changes nothing.
        /// </summary>
        ITrsContext NextTrsContext(ETrsContext context);

        bool ShouldReportProduction(Trs trs);

        bool ShouldFreezeTimers { get; }
    }
}
