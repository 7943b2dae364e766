/*
 * Carries a workflow for WorkflowExec, which parses Xml, together with its name, SECS text and
 * source message.
 */
namespace LorreLor.Adapter.Workflow;

using Dalravik;
using Dalravik.MQ;

public class WorkflowEntity : Foco
{
    public string Name { get; set; }
    
    public string Xml { get; set; }
    public string SecsMessage { get; set; }

    public MQMessage OriginMsg { get; set; }
}
