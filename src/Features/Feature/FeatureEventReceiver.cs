using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Diagnostics;
using Microsoft.SharePoint.Navigation;
namespace ProjectsTask.Features.Feature
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("0391f8b5-a0a3-4968-9a1f-f61fdd18b312")]
    public class FeatureEventReceiver : SPFeatureReceiver
    {
         /// <summary>
         /// The job name is the key used to remove earlier copies on activation and deactivation,
         /// so both must use the same constant.
         /// </summary>
         private const string List_JOB_NAME = "ListLogger";

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPSite site = properties.Feature.Parent as SPSite;

                // Deleting an old job with the same name first keeps a reactivation from adding a
                // second copy.
                foreach (SPJobDefinition job in site.WebApplication.JobDefinitions)
                {
                    if (job.Name == List_JOB_NAME)
                        job.Delete();
                }


                ProjectTskDueDateTimerJob myJob = new ProjectTskDueDateTimerJob(List_JOB_NAME, site.WebApplication);

                // Runs every 10 minutes; the 0–59 second window lets the timer service start it at
                // any second of the chosen minute.
                SPMinuteSchedule schedule = new SPMinuteSchedule();
                schedule.BeginSecond = 0;
                schedule.EndSecond = 59;
                schedule.Interval = 10;                
                myJob.Schedule = schedule;
                myJob.Update();

            }
            catch (Exception ex)
            {
                // Activation fails with the cause, rather than succeeding with no job scheduled.
                throw new SPException("The due-date timer job could not be scheduled: " + ex.Message, ex);
            }
        }



        /// <summary>
        /// Throws if the feature is not scoped to a site, because Parent is then not an SPSite.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPSite site = properties.Feature.Parent as SPSite;

            foreach (SPJobDefinition job in site.WebApplication.JobDefinitions)
            {
                if (job.Name == List_JOB_NAME)
                    job.Delete();
            }
        }
    }
}
