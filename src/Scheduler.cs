using KravMagaMobile.Controllers;
using Quartz;
using Quartz.Impl;

namespace KravMagaMobile
{
    public class Scheduler
    {
        /// <summary>
        /// cronSchedule uses Quartz cron syntax, which starts with a seconds field. For example, "0
        /// 0 2 * * ?" fires at 02:00 every day. An invalid expression throws at WithCronSchedule.
        /// </summary>
        public void Start(string cronSchedule)
        {
            // get a scheduler
            IScheduler sched = StdSchedulerFactory.GetDefaultScheduler().Result;
            sched.Start();

            // define the job and tie it to our Job class
            IJobDetail job = JobBuilder.Create<Job>().Build();

            // Trigger the job to run for the given cron schedule
            ITrigger trigger = TriggerBuilder.Create()
              .WithIdentity("IDGJob", "IDG")
              .WithCronSchedule(cronSchedule)
              .WithPriority(1)
              .Build();

            // Tell quartz to schedule the job using our trigger
            sched.ScheduleJob(job, trigger);
        }
    }
}
