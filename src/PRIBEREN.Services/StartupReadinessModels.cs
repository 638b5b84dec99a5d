namespace PRIBEREN.Services
{
    /// <summary>
    /// Resultado de un chequeo operacional de arranque.
    /// </summary>
    public sealed record StartupCheckResult(
        string Code,
        string Name,
        bool Passed,
        StartupCheckSeverity Severity,
        string Detail);

    /// <summary>
    /// Resumen completo de la preparación local del programa.
    /// </summary>
    public sealed record StartupReadinessReport(
        DateTime StartedAtUtc,
        DateTime FinishedAtUtc,
        string Server,
        string Database,
        string Provider,
        DateTime? DatabaseUtc,
        IReadOnlyList<StartupCheckResult> Checks)
    {
        /// <summary>
        /// true cuando no hay fallos críticos. Los fallos no críticos no impiden operar.
        /// </summary>
        public bool IsReady => Checks.All(check =>
            check.Passed || check.Severity != StartupCheckSeverity.Critical);

        /// <summary>
        /// Builds a new array on each access. With an empty Checks list it is empty, and IsReady is
        /// true.
        /// </summary>
        public IReadOnlyList<StartupCheckResult> CriticalFailures => Checks
            .Where(check => !check.Passed && check.Severity == StartupCheckSeverity.Critical)
            .ToArray();

        public string BuildUserMessage()
        {
            var failures = CriticalFailures;
            // Only the first critical failure, in Checks order, goes into the message.
            var primero = failures.FirstOrDefault();

            // Non-critical failures still give the success message.
            if (primero is null)
            {
                return "La validación de arranque finalizó correctamente.";
            }

            return $"PRIBEREN no puede continuar porque falló el control: {primero.Name}.\n\n{primero.Detail}";
        }
    }

    public sealed class StartupReadinessException : InvalidOperationException
    {
        /// <summary>
        /// The message is built once, from the report as it is at construction.
        /// </summary>
        public StartupReadinessException(StartupReadinessReport report)
            : base(report.BuildUserMessage())
        {
            Report = report;
        }

        public StartupReadinessReport Report { get; }
    }
}
