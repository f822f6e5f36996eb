/*
 * Holds one job's name and interval in seconds or other units left to callers; the parameterless
 * constructor gives name "Default" and interval 300, and PrintScheduleDetails logs name and
 * interval through Global.log.
 */
namespace PelveVik
{
    class SchedulerJob
    {
        string name;
        int scheduletime;

        public int time
        {
            get { return scheduletime; }
        }

        public string JobName
        {
            get { return name; }
        }

        public SchedulerJob()
        {
            name = "Default";
            scheduletime = 300;
        }

        public SchedulerJob(string sName, int sTime)
        {
            name = sName;
            scheduletime = sTime;
        }

        public void PrintScheduleDetails()
        {
            Global.log.PrintText(JobName + " " + time, false);
        }

    }
}
