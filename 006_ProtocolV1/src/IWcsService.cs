using Protocol.V1.Event;
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Protocol.V1
{
    /// <summary>
    /// Event reports go to this contract. Unlike IAcsService, no method, format or body style is
    /// set here: WebInvoke then defaults to POST with bare bodies, and the response format falls to
    /// the endpoint's default, which is XML unless configured. Both sides must agree on that
    /// setting. Every event handler returns a plain BaseProtoAck.
    /// </summary>
    [ServiceContract]   
    //AMHS端(Client)
    public interface IWcsService
    {
        /// <summary>
        /// 也是打雞排的
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "alive")]
        bool IsAlive();

        /// <summary>
        /// 接收通知 TSC 自動/暫停/接管 LastPry Value.AutoType
        /// </summary>
        /// <param name="tscState"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(UriTemplate = "event/tscstate")]
        BaseProtoAck OnTscState(TscStateChanged tscState);
        /// <summary>
        /// 指令狀態改變
        /// </summary>
        /// <param name="cmdState"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(UriTemplate = "event/cmd")]
        BaseProtoAck OnCmdState(CmdStateChanged cmdState);
        /// <summary>
        /// 車輛狀態改變
        /// </summary>
        /// <param name="vehState"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(UriTemplate = "event/vehicle")]
        BaseProtoAck OnVehicleState(VehicleStateChanged vehState);
        /// <summary>
        /// 車輛搬送階段
        /// </summary>
        /// <param name="vehStage"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(UriTemplate = "event/vehiclestage")]
        BaseProtoAck OnVehicleStage(VehicleStageChanged vehStage);
        /// <summary>
        /// 貨物狀態通知
        /// </summary>
        /// <param name="carrierState"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(UriTemplate = "event/carrier")]
        BaseProtoAck OnCarrierState(CarrierStateChanged carrierState);
        /// <summary>
        /// 手動模式車輛狀態改變
        /// </summary>
        /// <param name="manualState"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(UriTemplate = "event/manual")]
        BaseProtoAck OnManualCmd(ManualCmdChanged manualState);
        /// <summary>
        /// 警報發生(會包含Alive和Dead的警報)
        /// </summary>
        /// <param name="alState"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(UriTemplate = "event/alarm")]
        BaseProtoAck OnAlarmOccur(AlarmChanged alState);
    }
}
