/*
 * Drives a PCMachine end to end with scripted PLC signal lines, then checks the commands it
 * writes, the model state it changes, the callbacks it raises and the SQLite rows it stores. xUnit
 * builds a new class instance for each test, so every test gets a fresh machine, work-order list
 * and temporary database. From the assertions, HostScales[0] is the rubber scale, HostScales[1] is
 * the carbon scale that discharges through a middle bucket, and the order runs two batches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ControllerLib.Business.Component;
using ControllerLib.Business.Enum;
using ControllerLib.Business.Model;
using ControllerLib.DataAccess;
using Microsoft.Data.Sqlite;
using NetRsDevice;
using Opc.Ua.Reference.Client;
using Xunit;

public class PCMachineTests
{
    private RsDevice rsDevice = new RsDevice();
    private PCMachine mMachine;
    private WorkOrderModel mWorkOrder;
    private List<string> calls = new List<string>();

    public PCMachineTests()
    {
        // Path.GetTempFileName creates an empty file, which SQLite opens as a new database;
        // DbHelper creates the tables on first use.
        DbHelper.ConnectionString = "Data Source=" + Path.GetTempFileName();
        mMachine = new PCMachine(Load<MachineAttribute>("Machine.xml"), rsDevice, new Device(rsDevice.Values));
        mMachine.listWorkOrders.AddRange(Load<List<WorkOrderModel>>("WorkOrders.xml"));
        // Callbacks are recorded in order as strings, so tests can assert on both sequence and
        // content.
        mMachine.OnUpdateWorkOrderState += (no, state) => calls.Add("state " + state);
        mMachine.OnRefreshWorkOrder += wo => calls.Add("refresh " + wo.FormulaDetailModels.Count);
        mMachine.OnWorkOrderBatchChange += (no, batch, change) => calls.Add("batch " + batch);
        mMachine.OnScaleMetering += () => calls.Add("metering end");
        mWorkOrder = mMachine.listWorkOrders[0];
    }

    private static T Load<T>(string path)
    {
        using (FileStream stream = File.OpenRead(path))
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
    }

    private void Plc(params string[] lines)
    {
        // Listen reads the joined lines synchronously and raises each signal before it returns, so
        // assertions right after a Plc call see all its effects.
        rsDevice.Listen(new StringReader(string.Join("\n", lines)));
    }

    private string Query(string sql)
    {
        using (SqliteConnection connection = new SqliteConnection(DbHelper.ConnectionString))
        {
            connection.Open();
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            // Returns the first column of the first row as text, or null when there is no row.
            return command.ExecuteScalar()?.ToString();
        }
    }

    /// <summary>
    /// Both helpers use Single, so they throw if the fixture has no match or more than one.
    /// </summary>
    private ScaleFormulaModel Formula(ScaleTypeEnum type) => mWorkOrder.ScaleFormulaModels.Single(sf => sf.ScaleType == type);
    private ScaleDischargeModel Discharge(int section, ScaleTypeEnum type) => mWorkOrder.SectionDischarges.Single(s => s.Section == section).ScaleDischarges.Single(sd => sd.ScaleType == type);

    [Fact]
    public void StartProduction_RefreshesWorkOrderAndStartsEachScale()
    {
        mMachine.SystemRunning();

        // Starting production must report state 2, then a refresh with four formula lines, and
        // nothing else.
        Assert.Equal(new[] { "state 2", "refresh 4" }, calls);
        Assert.Equal(WorkOrderProductionEnum.InProduction, mWorkOrder.WorkOrderProductionEnum);
        Assert.Equal(mWorkOrder.WorkOrderNo, mMachine.CurrentWorkOrder.WorkOrderNo);
        Assert.Equal(60.0m, rsDevice.Values["RubberScale.SetValue1"]);
        Assert.Equal(1, rsDevice.Values["RubberScale.MeasurementStart"]);
        Assert.Equal(1, rsDevice.Values["CarbonScale.MeasurementStart"]);
        Assert.Equal(SectionProductionEnum.InMeasurement, Formula(ScaleTypeEnum.CarbonScale).SectionFormulaModels[0].SectionProductionEnum);
        // SQLite's || concatenation turns CurrentBatch 1 and Batch 2 into 1/2.
        Assert.Equal("1/2", Query("SELECT CurrentBatch || '/' || Batch FROM WorkOrderSchedule WHERE WorkOrderNo = '" + mWorkOrder.WorkOrderNo + "'"));
    }

    [Fact]
    public void StartProduction_RubberScaleBehindWorkOrder_RaisesBatchChange()
    {
        // Raising the order's batch beforehand must be reported as batch 2 on start.
        mWorkOrder.CurrentBatch = 2;
        mMachine.SystemRunning();
        Assert.Contains("batch 2", calls);
    }

    [Fact]
    public void StartProduction_ScaleWithNoWaitingSection_StartsNothing()
    {
        // With every rubber section Complete, MeasurementStart finds nothing waiting and returns
        // early. No start is written and MeasuringSection stays the initial empty one, while
        // carbon starts normally.
        Formula(ScaleTypeEnum.RubberScale).SectionFormulaModels.ForEach(s => s.SectionProductionEnum = SectionProductionEnum.Complete);
        mMachine.SystemRunning();
        Assert.False(rsDevice.Values.ContainsKey("RubberScale.MeasurementStart"));
        Assert.Null(mMachine.HostScales[0].MeasuringSection.WorkOrderNo);
        Assert.True(rsDevice.Values.ContainsKey("CarbonScale.MeasurementStart"));
    }

    [Fact]
    public void WeighComplete_NormalScaleKeepsReady_MiddleScaleDischargesIntoFreeBucket()
    {
        mMachine.SystemRunning();
        Plc("RubberScale.WeighComplete 1");
        // A normal scale that finishes weighing keeps ready, but the host is not notified while
        // the carbon scale is not ready.
        Assert.True(Discharge(1, ScaleTypeEnum.RubberScale).KeepReady);
        Assert.False(rsDevice.Values.ContainsKey("HostScaleReady"));

        Plc("CarbonScale.WeighComplete 1");
        // The middle scale discharges straight into its empty bucket.
        Assert.Equal(1, rsDevice.Values["CarbonScale.DischargeRun"]);
    }

    [Fact]
    public void DischargeFlag_NormalScaleDischarges_MiddleScaleEmptiesBucket()
    {
        mMachine.SystemRunning();
        Plc("RubberScale.DischargeFlag 1", "CarbonScale.DischargeFlag 1");
        // A discharge flag makes the normal scale discharge, but makes the middle scale only empty
        // its bucket.
        Assert.Equal(1, rsDevice.Values["RubberScale.DischargeRun"]);
        Assert.Equal(1, rsDevice.Values["CarbonScale.MiddleDischargeRun"]);
        Assert.False(rsDevice.Values.ContainsKey("CarbonScale.DischargeRun"));
    }

    [Fact]
    public void ScaleDischargeComplete_ContinuousBatchesMoveOnAndStopAtTheLast()
    {
        mMachine.SystemRunning();
        Plc("RubberScale.WeighComplete 1", "RubberScale.DischargeComplete 1");
        // After the first cycle, the section is discharged and no longer ready, and measuring
        // restarts for batch 2.
        Assert.True(Discharge(1, ScaleTypeEnum.RubberScale).DischargeComplete);
        Assert.False(Discharge(1, ScaleTypeEnum.RubberScale).KeepReady);
        Assert.Equal(2, Formula(ScaleTypeEnum.RubberScale).CurrentBatch);
        Assert.Equal(2, mMachine.HostScales[0].MeasuringSection.CurrentBatch);
        Assert.DoesNotContain("metering end", calls);

        Plc("RubberScale.WeighComplete 1", "RubberScale.DischargeComplete 1");
        // On the second cycle, at the last batch, the counter stays at 2, metering ends and the
        // measuring section is reset.
        Assert.Equal(2, Formula(ScaleTypeEnum.RubberScale).CurrentBatch);
        Assert.True(Formula(ScaleTypeEnum.RubberScale).MeteringEnd);
        Assert.Contains("metering end", calls);
        Assert.Null(mMachine.HostScales[0].MeasuringSection.WorkOrderNo);
    }

    [Fact]
    public void CheckComplete_MovesSectionIntoBucket_HostReadyOnlyWhenAllScalesAre()
    {
        mMachine.SystemRunning();
        Plc("CarbonScale.WeighComplete 1", "CarbonScale.CheckComplete 1");
        Assert.False(rsDevice.Values.ContainsKey("HostScaleReady"));
        // Checking moves section 1 into the bucket as Complete and starts section 2, which writes
        // its set value 20.0.
        Assert.Equal(1, mMachine.HostScales[1].StaySection.Section);
        Assert.Equal(SectionProductionEnum.Complete, mMachine.HostScales[1].StaySection.SectionProductionEnum);
        Assert.Equal(2, mMachine.HostScales[1].MeasuringSection.Section);
        Assert.Equal(20.0m, rsDevice.Values["CarbonScale.SetValue1"]);

        Plc("RubberScale.WeighComplete 1");
        // HostScaleReady is written, carrying section 1, only once the rubber scale is ready too.
        Assert.Equal(1, rsDevice.Values["HostScaleReady"]);
    }

    [Fact]
    public void MiddleScale_DischargesOnlyOnceBucketIsEmptied()
    {
        mMachine.SystemRunning();
        Plc("CarbonScale.WeighComplete 1", "CarbonScale.CheckComplete 1");
        // Removing the key lets the test see whether a new DischargeRun is written.
        rsDevice.Values.Remove("CarbonScale.DischargeRun");
        Plc("CarbonScale.WeighComplete 1");
        // While the bucket still holds section 1, a finished weigh does not discharge.
        Assert.False(rsDevice.Values.ContainsKey("CarbonScale.DischargeRun"));

        Plc("CarbonScale.MiddleDischargeComplete 1");
        // Emptying the bucket releases the waiting discharge.
        Assert.Equal(1, rsDevice.Values["CarbonScale.DischargeRun"]);
    }

    [Fact]
    public void MiddleDischargeComplete_DischargedBatchMovesWorkOrderOn()
    {
        mMachine.SystemRunning();
        Plc("RubberScale.WeighComplete 1", "CarbonScale.WeighComplete 1", "CarbonScale.CheckComplete 1", "RubberScale.DischargeComplete 1",
            "CarbonScale.MiddleDischargeComplete 1", "CarbonScale.WeighComplete 1", "CarbonScale.CheckComplete 1");
        // After the first middle discharge the batch has not moved yet, though carbon's section 1
        // is marked discharged.
        Assert.Equal(1, mWorkOrder.CurrentBatch);
        Assert.True(Discharge(1, ScaleTypeEnum.CarbonScale).DischargeComplete);

        Plc("CarbonScale.MiddleDischargeComplete 1");
        // The second middle discharge completes the batch: the counter is 2, all flags are cleared
        // and the schedule row reads 2/2.
        Assert.Equal(2, mWorkOrder.CurrentBatch);
        Assert.DoesNotContain(mWorkOrder.SectionDischarges.SelectMany(s => s.ScaleDischarges), sd => sd.DischargeComplete);
        Assert.Equal("2/2", Query("SELECT CurrentBatch || '/' || Batch FROM WorkOrderSchedule"));
    }

    [Fact]
    public void MiddleDischargeRecord_StoresDischargedSection()
    {
        mMachine.SystemRunning();
        Plc("MainScaleMiddleDischargeTotalTime 2345", "MainScaleMiddleDischargeZeroReading -7",
            "CarbonScale.WeighComplete 1", "CarbonScale.CheckComplete 1", "CarbonScale.MiddleDischargeComplete 1");
        // Raw 2345 and -7 are stored with one and two decimal digits as 234.5 and -0.07. ScaleType
        // 2 is CarbonScale's enum value, and the record is for batch 1, section 1.
        Assert.Equal(mWorkOrder.WorkOrderNo + ",1,1,2,1,234.5,-0.07", Query("SELECT WorkOrderNo || ',' || OrderBatchNum || ',' || Section || ',' || ScaleType || ',' || IsMiddleBucket || ',' || DischargeTotalTime || ',' || DischargeZeroReading FROM DischargeCompleteRecord"));
    }

    [Fact]
    public void MiddleDischargeRecord_FailedRead_IsLoggedAndStoresNothing()
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "WEIGHING", DateTime.Now.ToString("yyyy-MM-dd"), "DischargeComplete.log");
        // Deleting the log first stops text from an earlier run from satisfying the assertion.
        if (File.Exists(log))
            File.Delete(log);
        mMachine.SystemRunning();
        // MainScaleMiddleDischargeZeroReading is never sent, so the group read finds one item
        // missing.
        Plc("MainScaleMiddleDischargeTotalTime 2345", "CarbonScale.WeighComplete 1", "CarbonScale.CheckComplete 1", "CarbonScale.MiddleDischargeComplete 1");
        // The failure must be logged under Log/WEIGHING/<date>/DischargeComplete.log, and no row
        // may be stored.
        Assert.Contains("读中间桶排料时间及零点读数PLC值失败。", File.ReadAllText(log));
        Assert.Equal("0", Query("SELECT COUNT(*) FROM DischargeCompleteRecord"));
    }
}
