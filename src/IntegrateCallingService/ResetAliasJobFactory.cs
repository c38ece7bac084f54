/*
 * Quartz job factory that builds each scheduled job by reflection and gives every instance the
 * same storage and log objects, so the jobs work on the service's live alias data.
 */
using CallingServices.storage;
using Integrate.SharedFunctions;
using Quartz;
using Quartz.Spi;
using System;

namespace IntegrateCallingService
{
    internal class ResetAliasJobFactory : IJobFactory
    {
        private readonly LocalStorage _storage;
        private readonly Log _log;

        public ResetAliasJobFactory(LocalStorage storage, Log log)
        {
            _storage = storage;
            _log = log;
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            try
            {
                // Any job type built here needs a constructor taking (LocalStorage, Log); any
                // other type fails here and is rethrown as a SchedulerException naming the job
                // key.
                return (IJob)Activator.CreateInstance(bundle.JobDetail.JobType, _storage, _log);
            }
            catch (Exception e)
            {
                throw new SchedulerException($"Error instantiating job '{bundle.JobDetail.Key}'", e);
            }
        }

        public void ReturnJob(IJob job) { }
    }
}
