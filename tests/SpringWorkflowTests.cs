/*
 * Checks Spring.NET objects built from XML, and a BPEL-style workflow run through BpelManager
 * against them. Context writes the object definitions to a temporary file, builds an
 * XmlApplicationContext from it and deletes the file. The first test reaches one public and one
 * non-public IMethod method through partner links. The second records AfterPropertiesSet calls to
 * show the order in which the container initialises objects.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalravik.WF;
using Spring.Context.Support;
using Xunit;

namespace Dalravik.Tests
{
    /// <summary>
    /// Spring objects as a host program's XML makes them, and a workflow that invokes them through
    /// BpelManager as 004's service does.
    /// </summary>
    public class SpringWorkflowTests
    {
        public class Doubler : IMethod { public int Twice(int n) => n * 2; }

        public class Keeper : IMethod
        {
            public object Kept;
            /// <summary>
            /// Keep is private, yet the workflow's invoke must still reach it; Kept is read back to
            /// see what it received.
            /// </summary>
            void Keep(object value) => Kept = value;
        }

        public class Step : Spring.Objects.Factory.IInitializingObject
        {
            /// <summary>
            /// Static, so every Step the container makes appends to one list; the test clears it
            /// before building a context.
            /// </summary>
            public static readonly List<string> Order = new List<string>();
            public string Name { get; set; }
            public Step Next { get; set; }
            public void AfterPropertiesSet() => Order.Add(Name);
        }

        static XmlApplicationContext Context(string objects)
        {
            var xml = Path.GetTempFileName();
            File.WriteAllText(xml, $@"<objects xmlns=""http://www.springframework.net"">{objects}</objects>");
            // The file is deleted as soon as the constructor returns or throws, so every
            // definition is read during construction.
            try { return new XmlApplicationContext(xml); } finally { File.Delete(xml); }
        }

        [Fact]
        public void FlowInvokesAPublicAndANonPublicMethod()
        {
            var ctx = Context(@"<object id=""doubler"" type=""Dalravik.Tests.SpringWorkflowTests+Doubler, Tests"" />
  <object id=""keeper"" type=""Dalravik.Tests.SpringWorkflowTests+Keeper, Tests"" />");
            var flow = new XmlDocument();
            flow.LoadXml(@"<process><variables><variable name=""n"" /><variable name=""r"" /></variables><sequence>
  <receive><input variable=""n"" /></receive>
  <invoke partnerLink=""doubler"" operation=""Twice""><input variable=""n"" /><output variable=""r"" /></invoke>
  <invoke partnerLink=""keeper"" operation=""Keep""><input variable=""r"" /></invoke>
</sequence></process>");
            // 21 enters variable n through the receive, Twice puts 42 into r, and Keep stores r in
            // Kept.
            new BpelManager { ApplicationContext = ctx }.NewProcess(new ActivityVisitor(), flow, 21);
            Assert.Equal(42, ((Keeper)ctx.GetObject("keeper")).Kept);
        }

        [Fact]
        public void DependsOnAndRefsAreInitialisedFirst()
        {
            Step.Order.Clear();
            Context(@"<object id=""recorder"" type=""Dalravik.Tests.SpringWorkflowTests+Step, Tests"" depends-on=""grader""><property name=""Name"" value=""recorder"" /></object>
  <object id=""grader"" type=""Dalravik.Tests.SpringWorkflowTests+Step, Tests""><property name=""Name"" value=""grader"" /><property name=""Next"" ref=""scale"" /></object>
  <object id=""scale"" type=""Dalravik.Tests.SpringWorkflowTests+Step, Tests""><property name=""Name"" value=""scale"" /></object>");
            // recorder is declared first but comes last because it depends on grader, and grader
            // follows scale because it refers to scale through Next.
            Assert.Equal(new[] { "scale", "grader", "recorder" }, Step.Order);
        }
    }
}
