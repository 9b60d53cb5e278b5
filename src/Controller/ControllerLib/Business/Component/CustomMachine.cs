/*
 * Holds one mixer's scales and its work-order list, and turns PLC signals into machine-level
 * events and decisions. The constructor builds a ScaleEx for each configured scale, all sharing
 * the same listWorkOrders instance, prepares an OPC read group and subscribes to the RsDevice.
 * Each judge method looks only at the first work order marked InProduction. HostScaleReadyJudge
 * tells the PLC when every scale of the next section is ready.
 * HostScaleSectionDischargeCompleteJudge closes a batch once every scale discharge is complete,
 * stores the schedule and then checks readiness again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ControllerLib.Business.Enum;
using ControllerLib.Business.Model;
using ControllerLib.Business.Scales;
using ControllerLib.DataAccess;
using Common;
using NetRsDevice;
using Opc.Ua.Reference.Client;
using LogType = Common.Log.LogType;

namespace ControllerLib.Business.Component
{
    public class CustomMachine
    {
        protected ArrayList arrLog;
        protected object lockReceiveData = new object();
        protected object lockDischargeComplete = new object();
        protected object lockCheckComplete = new object();
        protected object lockMiddleDischargeComplete = new object();
        protected string iCurrentWorkOrderNo;
        protected int iCurrentBatch;
        protected int iCurrentSection;
        protected int iScaleType;
        private RsDevice rsDevice;

        public MachineAttribute MachineAttribute;
        public List<ScaleEx> HostScales;
        public List<WorkOrderModel> listWorkOrders = new List<WorkOrderModel>();
        public WorkOrderModel CurrentWorkOrder = new WorkOrderModel();
        public Group OpcuaGroupDischargeComplete;

        public event Action<ScaleAttribute> OnCheckComplete;
        public event Action<ScaleAttribute> OnDischargeFlagComplete;
        public Action<string, int> OnUpdateWorkOrderState = delegate { };
        public Action<WorkOrderModel> OnRefreshWorkOrder = delegate { };
        public Action<string, int, bool> OnWorkOrderBatchChange = delegate { };
        public Action OnScaleMetering = delegate { };

        public CustomMachine(MachineAttribute machineAttribute, RsDevice rsDevice, Device opcDevice)
        {
            MachineAttribute = machineAttribute;
            this.rsDevice = rsDevice;
            // Every ScaleEx gets a reference to listWorkOrders, not a copy, so orders added after
            // construction, as Program and the tests add them, are visible to the scales.
            HostScales = machineAttribute.Scales.Select(sa => new ScaleEx(sa, rsDevice, listWorkOrders)).ToList();
            OpcuaGroupDischargeComplete = new Group(opcDevice);
            // These raw values are read for a middle discharge. The tests expect raw 2345 and -7
            // to be stored as 234.5 and -0.07, which matches one and two decimal digits.
            // ClientHandle tells the two results apart.
            OpcuaGroupDischargeComplete.Items.Add(new Device.Item() { Name = "MainScaleMiddleDischargeTotalTime", ClientHandle = 1, Byte = 2, DecimalDigit = 1 });
            OpcuaGroupDischargeComplete.Items.Add(new Device.Item() { Name = "MainScaleMiddleDischargeZeroReading", ClientHandle = 2, Byte = 1, DecimalDigit = 2 });
            rsDevice.OnDataChange += RsDevice_OnDataChange;
        }

        /// <summary>
        /// Matches names such as CarbonScale.CheckComplete against each scale's enum name. The
        /// signal's value is ignored, so any value raises the event.
        /// </summary>
        private void RsDevice_OnDataChange(string name, object value)
        {
            foreach (ScaleEx mScale in HostScales)
            {
                if (name == mScale.ScaleProperty.ScaleType + ".CheckComplete")
                    OnCheckComplete?.Invoke(mScale.ScaleProperty);
                else if (name == mScale.ScaleProperty.ScaleType + ".DischargeFlag")
                    OnDischargeFlagComplete?.Invoke(mScale.ScaleProperty);
            }
        }

        public void WeighRun()
        {
            // Starts measurement on every scale with flag 1; a scale with no waiting section
            // writes nothing.
            HostScales.ForEach(mScale => mScale.MeasurementStart(1));
        }

        public void HostScaleReadyJudge()
        {
            WorkOrderModel mWorkOrder = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
            // Picks the lowest-numbered section that still has an undischarged scale; the result
            // is null when no order is in production.
            SectionDischargeModel mSectionDischarge = mWorkOrder?.SectionDischarges.Where(s => s.ScaleDischarges.Any(sd => !sd.DischargeComplete)).OrderBy(s => s.Section).FirstOrDefault();
            // Reports ready only if every scale in that section keeps ready and none has
            // discharged yet, so a section that is partly discharged is not announced again.
            // Example: section 1 with both scales KeepReady and neither discharged writes
            // HostScaleReady = 1.
            if (mSectionDischarge != null && mSectionDischarge.ScaleDischarges.All(sd => sd.KeepReady && !sd.DischargeComplete))
            {
                arrLog = new ArrayList();
                arrLog.Add(string.Format("工单号{0}，段{1}所有磅秤备妥，通知主机", mWorkOrder.WorkOrderNo, mSectionDischarge.Section));
                Log.GetIns().WriteReadmeLog(arrLog, LogType.LogMachine, "Station");
                rsDevice.Write("HostScaleReady", mSectionDischarge.Section);
            }
        }

        public void HostScaleSectionDischargeCompleteJudge()
        {
            WorkOrderModel mWorkOrder = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
            List<ScaleDischargeModel> mScaleDischarges = mWorkOrder?.SectionDischarges.SelectMany(s => s.ScaleDischarges).ToList();
            // All over an empty list is true, so an order with no scale discharges also counts as
            // complete.
            if (mScaleDischarges != null && mScaleDischarges.All(sd => sd.DischargeComplete))
            {
                // The flags are cleared before the readiness check at the end, so that check
                // starts the next batch from the lowest section.
                mScaleDischarges.ForEach(sd => sd.DischargeComplete = false);
                // The batch number stops at Batch: with Batch 2, 1 becomes 2 and 2 stays 2.
                if (mWorkOrder.CurrentBatch < mWorkOrder.Batch)
                    mWorkOrder.CurrentBatch++;

                arrLog = new ArrayList();
                arrLog.Add(string.Format("工单号{0}本批所有段排料完成，当前批次{1}/{2}", mWorkOrder.WorkOrderNo, mWorkOrder.CurrentBatch, mWorkOrder.Batch));
                Log.GetIns().WriteReadmeLog(arrLog, LogType.LogMachine, "Station");
                UpdateWorkOrderSchedule();
                HostScaleReadyJudge();
            }
        }

        public void UpdateWorkOrderSchedule()
        {
            WorkOrderModel mWorkOrder = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
            // INSERT OR REPLACE on the WorkOrderNo primary key keeps one schedule row per order
            // and overwrites it each time.
            if (mWorkOrder != null)
                DbHelper.ExecuteNonQuery("INSERT OR REPLACE INTO WorkOrderSchedule (WorkOrderNo, CurrentBatch, Batch) VALUES (@p0, @p1, @p2)", mWorkOrder.WorkOrderNo, mWorkOrder.CurrentBatch, mWorkOrder.Batch);
        }
    }
}
