using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ProjectsTask.Features.Feature;
using ProjectsTask.Features.ProjectTaskEventHandler;
using Xunit;

namespace ProjectsTask.Tests
{
    public class TimerJobTests
    {
        [Fact]
        public void DueDateJobMailsTheAuthorOfAnOpenTaskDueToday()
        {
            string author = TestFarm.AddPerson("Author");
            SPSite site = TestFarm.NewProject("Proj", author);
            TestFarm.Request(site.Url);
            new ProjectTaskEventHandlerEventReceiver().FeatureActivated(new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = site.RootWeb } });
            TestFarm.Request(null);
            new FeatureEventReceiver().FeatureActivated(new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = site } });

            TestFarm.SignIn(author);
            SPList tasks = new SPSite(site.Url).RootWeb.Lists["Allocated Tasks"];
            AddTask(tasks, "DueToday.docx", DateTime.Today, "50");
            AddTask(tasks, "DueTomorrow.docx", DateTime.Today.AddDays(1), "50");
            AddTask(tasks, "DoneToday.docx", DateTime.Today, "100");

            foreach (SPJobDefinition job in site.WebApplication.JobDefinitions)
                foreach (SPContentDatabase db in site.WebApplication.ContentDatabases)
                    job.Execute(db.Id);

            TestFarm.Mail mail = TestFarm.Mails(TestFarm.Email(author)).Single();
            Assert.Equal("Task DueDate - Fabrikam User", mail.Subject);
            Assert.Contains("DueToday.docx", mail.Body);
        }

        private static void AddTask(SPList tasks, string name, DateTime deadline, string complete)
        {
            SPListItem item = tasks.Items.Add();
            item["LibID"] = Guid.NewGuid();
            item["LibName"] = "Documents";
            item["DocumentID"] = 1;
            item["Name"] = name;
            item["Review Deadline"] = deadline;
            item["% Complete"] = complete;
            item.Update();
        }
    }
}
