/*
 * Turns the PLC read of the middle bucket's discharge time and zero reading into a stored
 * discharge record. The async read callback scales each raw value by its item's decimal digits. It
 * then builds a DischargeCompleteRecordModel from the work order, batch, section and scale fields,
 * which the discharge-complete handlers in PCMachine.cs fill in, and logs and saves the record
 * through ControllerDAL.WeighingRecord. A failed read is only logged, and any exception goes to
 * the error log.
 */
using ControllerModel;
using System;
using System.Collections;
using System.Linq;
using Common;
using Opc.Ua.Reference.Client;

namespace ControllerLib.Business.Component
{
    using Convert = System.Convert;

    public partial class PCMachine: CustomMachine
    {
        /// <summary>
        /// Callback for the asynchronous read. ItemValues are matched to the configured items by
        /// ClientHandle, not by position, so their order does not matter.
        /// </summary>
        private void OpcuaGroupMiddleDischargeComplete_AsyncReadComplete(Opc.Ua.Reference.Client.Device.Item[] ItemValues, object requestHandle)
        {
            // arrLog is a shared field, replaced with a fresh list so that this callback's lines
            // are written as one log entry.
            arrLog = new System.Collections.ArrayList();
            try
            {
                Opc.Ua.Reference.Client.Device.Item item_MainScaleMiddleDischargeTotalTime = OpcuaGroupDischargeComplete.Items.Where(t => t.Name == "MainScaleMiddleDischargeTotalTime").FirstOrDefault();
                Opc.Ua.Reference.Client.Device.Item item_MainScaleMiddleDischargeZeroReading = OpcuaGroupDischargeComplete.Items.Where(t => t.Name == "MainScaleMiddleDischargeZeroReading").FirstOrDefault();
                // A record is written only when at least one value came back and none has ResultID
                // false. A null or empty array, or even one failed item, takes the failure branch
                // and nothing is saved.
                if ((ItemValues != null) && (ItemValues.Count() >= 1) && (ItemValues.Where(b => b.ResultID == false).Count() == 0))
                {
                    foreach (var Item in ItemValues)
                    {
                        if (item_MainScaleMiddleDischargeTotalTime.ClientHandle == Item.ClientHandle)
                        {
                            // When Byte is 2 the raw value goes through ToInt32, otherwise through
                            // ToInt16. Either way it is divided by ten to the item's DecimalDigit,
                            // so a raw 1234 with DecimalDigit 2 becomes 12.34.
                            if (Item.Byte == 2 )
                                item_MainScaleMiddleDischargeTotalTime.Value = Convert.ToDouble(Convert.ToInt32(Item.Value)) / Math.Pow(10, item_MainScaleMiddleDischargeTotalTime.DecimalDigit);
                            else
                                item_MainScaleMiddleDischargeTotalTime.Value = Convert.ToDouble(Convert.ToInt16(Item.Value)) / Math.Pow(10, item_MainScaleMiddleDischargeTotalTime.DecimalDigit);
                        }
                        else if (item_MainScaleMiddleDischargeZeroReading.ClientHandle == Item.ClientHandle)
                        {
                            // The zero reading uses the same conversion and scaling as the total
                            // time.
                            if (Item.Byte == 2)
                                item_MainScaleMiddleDischargeZeroReading.Value = Convert.ToDouble(Convert.ToInt32(Item.Value)) / Math.Pow(10, item_MainScaleMiddleDischargeZeroReading.DecimalDigit);
                            else
                                item_MainScaleMiddleDischargeZeroReading.Value = Convert.ToDouble(Convert.ToInt16(Item.Value)) / Math.Pow(10, item_MainScaleMiddleDischargeZeroReading.DecimalDigit);
                        }
                        else
                        {
                        }
                    }
                    // Work order, batch, section and scale type do not come from this read. They
                    // hold whatever the last discharge-complete handler copied into the iCurrent
                    // fields, so they describe the section whose discharge was last handled.
                    var record = new DischargeCompleteRecordModel();
                    record.WorkOrderNo = iCurrentWorkOrderNo;
                    record.OrderBatchNum = iCurrentBatch;
                    record.Section = iCurrentSection;
                    record.ScaleType = iScaleType;
                    // IsMiddleBucket is set to 1 because this path only handles the middle
                    // bucket's values.
                    record.IsMiddleBucket = 1;
                    record.DischargeTotalTime = Convert.ToDecimal(item_MainScaleMiddleDischargeTotalTime.Value);
                    record.DischargeZeroReading = Convert.ToDecimal(item_MainScaleMiddleDischargeZeroReading.Value);
                    arrLog.Add(string.Format("中间桶，工单：{0}，批次：{1}，称：{2}，段：{3}，排料时间：{4}，零点读数：{5}。", iCurrentWorkOrderNo, iCurrentBatch, iScaleType, iCurrentSection, record.DischargeTotalTime, record.DischargeZeroReading));
                    Common.Log.GetIns().WriteReadmeLog(arrLog, Common.Log.LogType.WEIGHING, "DischargeComplete");
                    new ControllerDAL.WeighingRecord().AddDischargeCompleteRecord(record);
                }
                else
                {
                    arrLog.Add("读中间桶排料时间及零点读数PLC值失败。");
                    Common.Log.GetIns().WriteReadmeLog(arrLog, Common.Log.LogType.WEIGHING, "DischargeComplete");
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions, for example from an item name not found in the group, end here. No
                // record is saved and no failure line goes to the WEIGHING log.
                Common.Log.GetIns().WriteErrorLog(ex, Common.Log.LogType.ERROR);
            }
        }
    }
}
