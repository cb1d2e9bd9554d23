/*
 * Records which permission checks passed for a server, one bool per check, and folds them into
 * three verdicts: All for standard instances, AllAzure for Azure targets and AllRDS for a smaller
 * subset. Every flag starts false, so a new instance reports all three verdicts as false until the
 * checks set them.
 */
namespace Alnorel.CyraVan.API.DTO
{
    public class ServerPermissionDto
    {
        //For Non Azure Managed Instance
        public bool Sysschedules { get; set; }
        public bool Sysjobschedules { get; set; }

        public bool Syscategories { get; set; }
        public bool Sysjobs { get; set; }

        public bool Sysalerts { get; set; }
        public bool SysmailConfiguration { get; set; }

        public bool Syssessions { get; set; }

        public bool Sysjobactivity { get; set; }
        public bool Sysjobhistory { get; set; }

        public bool AgentDatetime { get; set; }

        public bool ConnectAnyDatabase { get; set; }
        public bool ViewServerState { get; set; }
        public bool ViewAnyDefinition { get; set; }

        /// <summary>
        /// True only when all thirteen standard flags are set; one missing grant makes it false.
        /// </summary>
        public bool All
        {
            get
            {
                return Sysschedules && Sysjobschedules && Syscategories 
                    && Sysjobs && Sysalerts && SysmailConfiguration 
                    && Syssessions && Sysjobactivity && Sysjobhistory 
                    && AgentDatetime
                    && ConnectAnyDatabase && ViewServerState && ViewAnyDefinition;
            }
        }

        //For Azure Managed Instance and SQL Azure
        public bool ViewDatabaseState { get; set; }
        public bool ViewDefinition { get; set; }
        public bool ViewDatabasePerformanceState { get; set; }

        /// <summary>
        /// Uses only the three database-scope flags and ignores the standard ones.
        /// </summary>
        public bool AllAzure
        {
            get
            {
                return ViewDatabaseState && ViewDefinition && ViewDatabasePerformanceState;
            }
        }

        //for RDS
        public bool AllRDS => Sysjobs && Sysjobactivity && Sysjobhistory && ViewServerState && ViewAnyDefinition;
    }
}
