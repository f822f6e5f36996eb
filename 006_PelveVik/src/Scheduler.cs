/*
 * Groups jobs into queues keyed by their interval written as text, and tracks two values derived
 * over all intervals: a sleep step built with Utils.calculations.GCD and a cycle length built with
 * Utils.calculations.LCM. CreateAndAddJob finds or creates the queue for a job's interval.
 * Creating a queue goes through AddScheduleQueue, which updates both values and writes the cycle
 * to the registry. Queue names are parsed with int.Parse, so each must be a decimal number string.
 */
using System;
using System.Collections.Generic;

namespace PelveVik
{
    class Scheduler
    {
        Queue<SchedulerQueue> scheduleQueue;
        int sleeptime;
        int maxtime;
        string scheduleName;

        public Queue<SchedulerQueue> queue
        {
            get { return scheduleQueue; }
        }

        public int timeSleep { get { return sleeptime; } }

        public int resetTime { get { return maxtime; } }

        public Scheduler()
        {
            scheduleQueue = new Queue<SchedulerQueue>();
            scheduleName = "Default";
            sleeptime = 0;
            maxtime = 0;
        }

        public Scheduler(string name)
        {
            scheduleQueue = new Queue<SchedulerQueue>();
            scheduleName = name;
            sleeptime = 0;
            maxtime = 0;
        }

        /// <summary>
        /// A current of 0 means no queue has been added yet, so the first interval becomes the step
        /// unchanged; for example, a first queue named "300" gives a step of 300.
        /// </summary>
        private int GetSleepTime(int current, int jobtime)
        {
            int step = 0;
            if (current == 0)
            {
                step = jobtime;
            }
            else
            {
                step = Utils.calculations.GCD(current, jobtime);
            }
            return step;
        }

        /// <summary>
        /// As with the sleep step, 0 marks the first queue, whose interval becomes the cycle; later
        /// intervals are folded in through LCM.
        /// </summary>
        private int GetMaxTime(int current, int jobtime)
        {
            int cycle = 0;
            if (current == 0)
            {
                cycle = jobtime;
            }
            else
            {
                cycle = Utils.calculations.LCM(current, jobtime);
            }

            return cycle;
        }

        public void AddScheduleQueue(SchedulerQueue queue)
        {
            scheduleQueue.Enqueue(queue);
            // The queue is already enqueued here, so a non-numeric name makes int.Parse throw
            // FormatException after the queue is in the list.
            sleeptime = GetSleepTime(sleeptime, int.Parse(queue.name));
            maxtime = GetMaxTime(maxtime, int.Parse(queue.name));

            // Runs on every added queue, so the registry value always holds the latest cycle
            // length.
            Utils.RegistryUtil.WriteDWORDReg(Global.monAgentKeyPath, "PluginMaxDCInterval", maxtime);
        }

        /// <summary>
        /// Matches by exact string equality, so "0300" does not find "300"; returns null when no
        /// queue matches.
        /// </summary>
        public SchedulerQueue GetScheduleQueue(string name)
        {
            foreach (SchedulerQueue queue in scheduleQueue)
            {
                if (queue.name.Equals(name))
                {
                    return queue;
                }
            }

            return null;
        }

        /// <summary>
        /// Empties each job queue before dropping it; sleeptime and maxtime keep their values.
        /// </summary>
        public void ClearSchedule()
        {
            while (scheduleQueue.Count > 0)
            {
                SchedulerQueue queue = scheduleQueue.Dequeue();
                queue.ClearScheduleQueue();
            }
            scheduleQueue.Clear();
        }

        public void CreateAndAddJob(string jName, int jTime)
        {
            SchedulerJob job = new SchedulerJob(jName, jTime);
            // The lookup key is jTime's decimal text, the same text used to name a new queue, so
            // jobs with equal intervals share one queue.
            SchedulerQueue queue = GetScheduleQueue(jTime.ToString());
            if (queue == null)
            {
                queue = new SchedulerQueue(jTime.ToString());
                AddScheduleQueue(queue);
            }

            queue.AddSchedule(job);
        }

        public void PrintSchedules()
        {

            // The header shows the sleep step and cycle length separated by two spaces.
            Global.log.PrintHeader(sleeptime + "  " + maxtime, false);

            foreach (SchedulerQueue queue in scheduleQueue)
            {
                Global.log.PrintHeader(queue.name, false);
                queue.PrintJobs();
            }
        }

    }
}
