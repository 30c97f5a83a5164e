using System;
using System.Linq;
using Scheduler.Helper;
using Xunit;

namespace Scheduler.Tests
{
    /// <summary>
    /// The jobs of the central server (the server whose GUID is Constant.TORTELIOServerGUID).
    /// </summary>
    public class CentralServerJobTests : IClassFixture<StandIns>
    {
        private readonly StandIns standIns;

        public CentralServerJobTests(StandIns standIns)
        {
            this.standIns = standIns;
            // xUnit builds this class anew for each test but shares one StandIns across the class,
            // so the server is set again before every test.
            standIns.SetServer(Constant.TORTELIOServerGUID);
        }

        [Fact]
        public void SyncProductDetailsAndTheBillingSummaryRunOnTheCentralServer()
        {
            StandIns.Start();

            StandIns.Fire("SyncProductDetailsJob");
            StandIns.Fire("GenerateBillingSummaryJob");

            Assert.Single(standIns.Received("18080", "SyncProductDetails"));
            var billing = standIns.Received("partner.portal.example", "GenerateBillingSummaryData").Single();
            // The expected specificMonth is today's UTC date moved back one month and formatted
            // yyyy-MM-dd, the same way the job is expected to compute it.
            Assert.Equal("specificMonth=" + DateTime.UtcNow.AddMonths(-1).ToString("yyyy-MM-dd"), (string)billing["Query"]);
            Assert.True((bool)standIns.JobLogs("GenerateBillingSummary").Single()["IsSuccessful"]);
        }

        [Fact]
        public void ElvitraAndLannozoExportsReachThePortalOverHttpsThroughTheProxy()
        {
            StandIns.Start();

            StandIns.Fire("ElvitraExportJob_Elvitra");
            StandIns.Fire("LannozoExportJob_Lannozo");

            Assert.Single(standIns.Received("portal.example", "TriggerElvitraExport"));
            Assert.Single(standIns.Received("portal.example", "TriggerLannozoExport"));
            Assert.True((bool)standIns.JobLogs("ElvitraExport_ElvitraExportJob_Elvitra").Single()["IsSuccessful"]);
            Assert.True((bool)standIns.JobLogs("LannozoExport_LannozoExportJob_Lannozo").Single()["IsSuccessful"]);
        }

        [Fact]
        public void AFailedExportOrImportFallsBackToTheCentralApi()
        {
            var now = DateTime.UtcNow;
            standIns.Sql("insert into AutoExportSettings (ID, CompanyId, Frequency, SendTime, UpdatedDateTime) values (2, 5, 0, @p0, @p0)", now);
            standIns.Sql("insert into AutoImportSettings (ID, CompanyId, frequency, ImportDateTime) values (1, 5, 'Daily', @p0)", now);
            // Both control-panel actions on port 18080 are made to fail, so the jobs must fall
            // back to the central API, and their logs still count as successful.
            standIns.FailActions("18080/TriggerExport", "18080/TriggerImport");
            StandIns.Start();

            StandIns.Fire("ExportJob_5_2");
            StandIns.Fire("ImportJob_5_1");

            // The id in each query is the seeded row's ID. CompanyId 5 with export setting ID 2 is
            // job ExportJob_5_2, and import setting ID 1 is ImportJob_5_1.
            Assert.Equal("id=2", (string)standIns.Received("api.central.example", "TriggerExport").Single()["Query"]);
            Assert.Equal("id=1", (string)standIns.Received("api.central.example", "TriggerImport").Single()["Query"]);
            Assert.True((bool)standIns.JobLogs("Export_ExportJob_5_2").Single()["IsSuccessful"]);
            Assert.True((bool)standIns.JobLogs("Import_ImportJob_5_1").Single()["IsSuccessful"]);
        }
    }
}
