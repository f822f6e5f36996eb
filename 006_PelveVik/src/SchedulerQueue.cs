/*
 * Keeps, in insertion order, the jobs that share one interval; the queue's name is that interval
 * as text, which Scheduler parses as an integer. Jobs can only be appended, cleared or printed
 * here.
 */
using System.Collections.Generic;

namespace PelveVik
{
    class SchedulerQueue
    {
        Queue<SchedulerJob> jobQueue;
        string queueName;

        /// <summary>
        /// Returns the field itself, so callers can change the live job queue.
        /// </summary>
        public Queue<SchedulerJob> queue
        {
            get { return jobQueue; }
        }

        public SchedulerQueue()
        {
            jobQueue = new Queue<SchedulerJob>();
            // This default name equals SchedulerJob's default interval of 300.
            queueName = "300";
        }

        public SchedulerQueue(string name)
        {
            jobQueue = new Queue<SchedulerJob>();
            queueName = name;
        }

        public void AddSchedule(SchedulerJob job)
        {
            jobQueue.Enqueue(job);
        }

        public void ClearScheduleQueue()
        {
            jobQueue.Clear();
        }

        public string name
        {
            get { return queueName; }
        }

        public void PrintJobs()
        {
            foreach (SchedulerJob job in jobQueue)
            {
                job.PrintScheduleDetails();
            }
        }

    }
}
