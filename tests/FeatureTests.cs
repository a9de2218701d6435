/*
 * Calls the site-scoped and web-scoped feature receivers directly, each with properties whose
 * feature parent is a fresh TestFarm project. The site feature test activates twice and expects
 * one job, then expects deactivation to remove it. The web feature test checks the two task lists,
 * their columns and the user fields' settings. It then changes one of those fields and activates
 * again, to show that a repeated activation leaves existing lists and fields as they are.
 */
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ProjectsTask.Features.Feature;
using ProjectsTask.Features.ProjectTaskEventHandler;
using Xunit;

namespace ProjectsTask.Tests
{
    public class FeatureTests
    {
        [Fact]
        public void SiteFeatureSchedulesOneDueDateJobAndDeactivationRemovesIt()
        {
            SPSite site = TestFarm.NewProject("Proj", TestFarm.AddPerson("Owner"));
            // The site feature receiver finds its site through the feature's parent.
            SPFeatureReceiverProperties properties = new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = site } };
            FeatureEventReceiver receiver = new FeatureEventReceiver();

            receiver.FeatureActivated(properties);
            // A second activation must not add a second job; Single below fails if it does.
            receiver.FeatureActivated(properties);

            SPJobDefinition job = site.WebApplication.JobDefinitions.Single();
            Assert.Equal("ListLogger", job.Name);
            // The cast fails unless the job runs on a minute schedule, so this also checks the
            // kind of schedule.
            Assert.Equal(10, ((SPMinuteSchedule)job.Schedule).Interval);

            receiver.FeatureDeactivating(properties);
            Assert.Empty(site.WebApplication.JobDefinitions);
        }

        [Fact]
        public void WebFeatureCreatesBothListsOnceWithTheirColumns()
        {
            SPSite site = TestFarm.NewProject("Proj", TestFarm.AddPerson("Owner"));
            // The group's ID is read before activation so the user columns can be checked against
            // it as their selection group.
            int members = site.RootWeb.SiteGroups["Proj Members"].ID;
            // As from a script: no request, so no SPContext.
            TestFarm.Request(null);
            new ProjectTaskEventHandlerEventReceiver().FeatureActivated(new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = site.RootWeb } });

            SPList allocated = site.RootWeb.Lists["Allocated Tasks"];
            foreach (string column in new[] { "LibID", "LibName", "DocumentID", "Name", "Review Deadline", "Comments", "% Complete", "Document Author" })
                Assert.True(allocated.Fields.ContainsField(column), column);
            // The column is found by its display name, but its internal name has the percent sign
            // and space escaped.
            Assert.Equal("_x0025__x0020_Complete", allocated.Fields["% Complete"].InternalName);
            foreach (string column in new[] { "Reviewers", "Editors" })
            {
                SPFieldUser users = (SPFieldUser)allocated.Fields[column];
                Assert.True(users.AllowMultipleValues);
                Assert.Equal("EMail", users.LookupField);
                Assert.Equal(members, users.SelectionGroup);
            }
            Assert.Equal("EMail", ((SPFieldUser)allocated.Fields["Created By"]).LookupField);
            SPList completed = site.RootWeb.Lists["Completed Tasks"];
            Assert.True(completed.Fields.ContainsField("TaskID") && completed.Fields.ContainsField("UserName"));

            // Clearing the lookup field and activating again shows that activation does not
            // rewrite a column that already exists.
            SPFieldUser reviewers = (SPFieldUser)allocated.Fields["Reviewers"];
            reviewers.LookupField = null;
            reviewers.Update();
            new ProjectTaskEventHandlerEventReceiver().FeatureActivated(new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = site.RootWeb } });
            Assert.Null(((SPFieldUser)site.RootWeb.Lists["Allocated Tasks"].Fields["Reviewers"]).LookupField);
            // Two lists in all means the second activation created neither list again.
            Assert.Equal(2, site.RootWeb.Lists.Count);
        }
    }
}
