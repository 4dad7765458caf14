namespace Privobex.BuildMaster.Extensibility.PromotionRequirements
{
    /// <summary>
    /// Which exit codes of a program count as success.
    /// </summary>
    public enum CommandLineSuccessExitCode
    {
        Zero,
        Positive,
        Negative,
        NonZero,
        NonNegative,
        Ignore
    }
}
