/*
 * Quartz job that logs a message and then clears every display alias in the shared local storage
 * each time its trigger fires.
 */
using CallingServices.storage;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas.ServiceManagement;
using Quartz;
using System.Threading.Tasks;

namespace IntegrateCallingService
{
    internal class ResetAliasJob : IJob
    {
        private readonly LocalStorage _storage;
        private readonly Log _log;
        /// <summary>
        /// Instances are built by ResetAliasJobFactory, which passes these two arguments by
        /// reflection.
        /// </summary>
        public ResetAliasJob(LocalStorage storage, Log log)
        {
            _storage = storage;
            _log = log;
        }
        public async Task Execute(IJobExecutionContext context)
        {
            _log.LogMessage($"{nameof(ResetAliasJob)} : {nameof(Execute)}", "Executing ResetAllAlias job");
            _storage.ResetAllAliases();
        }
    }
}
