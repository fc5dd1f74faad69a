/*
 * Scheduled job that reports hosted-application status without holding the scheduler: Execute
 * hands the work to the hosting environment as a background task and returns immediately.
 */
using System.Collections.Generic;
using EvveVex.Scheduler;
using EvveVex.Model;

namespace EvveVex.ApplicationHost
{
    /// <summary>
    /// Reports on the status of all applications.
    /// </summary>
    public sealed class ReportApplicationStatusJob : EvveVexScheduledJob
    {
        /// <summary>
        /// Builds an enabled definition with logging disabled; TypeName is the full type name plus
        /// the assembly's simple name, and a null schedule passes through unchanged.
        /// </summary>
        internal static JobDefinition GetJobDefinition(string schedule = null)
        {
            return new JobDefinition()
            {
                Name = "Report Application Status",
                Description = "Reports on the status of hosted applications.",
                TypeName = typeof(ReportApplicationStatusJob).FullName + ", " + typeof(ReportApplicationStatusJob).Assembly.GetName().Name,
                Schedule = schedule,
                IsEnabled = true,
                DisableLogging = true
            };
        }

        /// <inheritdoc />
        protected override object Execute(IDictionary<string, object> parameters)
        {
            // The cancellation token supplied by the hosting environment is forwarded to
            // ReportApplicationStatus.
            DataSourceManager.DependencyResolver.GetHostingEnvironment()
                .RegisterBackgroundTask("Report application status", ct =>
                {
                    return ApplicationHostEngine.ReportApplicationStatus(ct);
                });

            // The job yields no result; the report's outcome stays with the background task.
            return null;
        }
    }
}
