/*
 * Starts the controller from two XML files, the machine configuration in args[0] and the
 * work-order list in args[1]. It prints the machine's callbacks to the console, starts production,
 * then reads PLC signals from standard input, one name and value per line, until input ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using ControllerLib.Business.Component;
using ControllerLib.Business.Model;
using NetRsDevice;
using Opc.Ua.Reference.Client;

namespace Controller
{
    public class Program
    {
        public static void Main(string[] args)
        {
            RsDevice rsDevice = new RsDevice();
            // The OPC Device shares rsDevice.Values, so group reads see the same values the
            // RsDevice writes and hears.
            PCMachine mMachine = new PCMachine(Load<MachineAttribute>(args[0]), rsDevice, new Device(rsDevice.Values));
            mMachine.listWorkOrders.AddRange(Load<List<WorkOrderModel>>(args[1]));
            mMachine.OnUpdateWorkOrderState += (workOrderNo, state) => Console.WriteLine("工单{0}状态：{1}", workOrderNo, state);
            mMachine.OnRefreshWorkOrder += mWorkOrder => Console.WriteLine("当前工单{0}，配方明细{1}条", mWorkOrder.WorkOrderNo, mWorkOrder.FormulaDetailModels.Count);
            mMachine.OnWorkOrderBatchChange += (workOrderNo, batch, change) => Console.WriteLine("工单{0}批次变更：{1}", workOrderNo, batch);
            mMachine.OnScaleMetering += () => Console.WriteLine("磅秤计量结束");
            // Callbacks and work orders are in place before SystemRunning, so its first
            // notifications are printed.
            mMachine.SystemRunning();
            rsDevice.Listen(Console.In);
        }

        private static T Load<T>(string path)
        {
            using (FileStream stream = File.OpenRead(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
    }
}
