/*
 * Declares the WCF REST contract served over HTTP with JSON. The GET routes, the liveness check
 * and three queries, take no parameters; the POST routes bind their JSON body directly to one
 * request object because the body style is Bare. Every operation but the liveness check answers
 * with BaseProtoAck or a subclass, so AckCode and AckMessage are read the same way on each reply.
 */
using Protocol.V1.Host;
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Protocol.V1
{
    /// <summary>
    /// UriTemplate values are relative to whatever base address hosts this contract; with Bare
    /// style a request body is the request object itself, not wrapped in a property named after the
    /// parameter.
    /// </summary>
    [ServiceContract]
    //AMHS端(Client) 呼叫 ACS端(Server)	
    public interface IAcsService
    {
        /// <summary>
        /// 打雞排的聯絡測試 
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "alive", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        bool IsAlive();

        /// <summary>
        /// 下達 TSC 進行 自動/暫停/接管 運作
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "host/control", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        BaseProtoAck OnHostControl(HostTscControl control);
        /// <summary>
        /// 投遞指令
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "host/cmd", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        HostCmdAck OnHostCmd(HostCmd cmd);
        /// <summary>
        /// 手動改貨編
        /// </summary>
        /// <param name="carrier"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "host/carrier", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        HostCarrierAck OnHostCarrier(HostCarrier carrier);
        /// <summary>
        /// 下達 TSC 進行 開啟/關閉 警報判斷
        /// </summary>
        /// <param name="alarm"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "host/alarm", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        HostAlarmAck OnHostAlarm(HostAlarm alarm);
        /// <summary>
        /// 查詢警報清單
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "host/queryalarms", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        QueryAlarmsAck OnQueryAlarms();
        /// <summary>
        /// GET host/querycmds; the reply lists CmdStateChanged records, the same type pushed as
        /// command events.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "host/querycmds", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        QueryCmdsAck OnQueryCmds();
        /// <summary>
        /// GET host/queryvehicles; the reply lists VehicleStateChanged snapshots, each carrying its
        /// own StageList.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "host/queryvehicles", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        QueryVehiclesAck OnQueryVehicles();
    }
}
