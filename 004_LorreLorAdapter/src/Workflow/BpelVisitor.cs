/*
 * Workflow visitor that supplies custom functions to workflow expressions. EvalCustomFunction
 * compares the lower-cased name against a fixed set: two read public properties of an object by
 * case-insensitive name, three query a DataTable, and two read fields of an MQMessage. The first
 * argument is always resolved through GetValue, while later arguments are taken as the raw strings
 * passed in. Unknown names go to Assert.Fail.
 */
namespace LorreLor.Adapter.Workflow;

using LorreLor.Adapter;
using Dalravik;
using Dalravik.LINQ;
using Dalravik.MQ;
using Dalravik.Utils;
using Dalravik.WF;
using Dalravik.WF.Activity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

public class BpelVisitor : ActivityVisitor
{
    public SqlManager sql { get; set; }
    
    public override void LoadDocument(InvokeWF activity)
    {
    }

    protected override object EvalCustomFunction(string functionName, object[] args)
    {
        // Example: getkeyvalue(msg, 'fields', 'LOT') finds the property named fields in any letter
        // case, then looks up LOT in it if it is a Dictionary of object or string values; a
        // missing property, key or other property type gives null.
        if (functionName.ToLower().Equals("getkeyvalue"))
        {
            object fmqvalue = GetValue(args[0]);
            if (fmqvalue == null) return null;

            string field = args[1] as string;
            if (field.empty()) return null;

            string name = args[2] as string;
            if (name.empty()) return null;

            var type = fmqvalue.GetType();
            // If two properties differ only in case, the first one returned by GetProperties wins.
            var fieldProperty = type.GetProperties().FirstOrDefault(x => x.Name.ToLower() == field.ToLower());
            if (fieldProperty == null) return null;

            object fieldValue = fieldProperty.GetValue(fmqvalue);

            // Dictionary<string, object> 체크
            if (fieldValue is Dictionary<string, object> dict1)
            {
                // The key lookup uses the dictionary's own comparer, so it is case-sensitive
                // unless that dictionary was built otherwise.
                return dict1.TryGetValue(name, out var value) ? value : null;
            }

            // Dictionary<string, string> 체크
            if (fieldValue is Dictionary<string, string> dict2)
            {
                return dict2.TryGetValue(name, out var value) ? value : null;
            }

            return null;
        }
        else if (functionName.ToLower().Equals("getobjectvalue"))
        {
            // Same property lookup as getkeyvalue, but returns the property value itself.
            object fmqvalue = GetValue(args[0]);
            if (fmqvalue == null) return null;

            string field = args[1] as string;
            if (field.empty()) return null;

            var type = fmqvalue.GetType();
            var fieldProperty = type.GetProperties().FirstOrDefault(x => x.Name.ToLower() == field.ToLower());
            return fieldProperty != null ? fieldProperty.GetValue(fmqvalue) : null;
        }
        else if (functionName.ToLower().Equals("getrowcount"))
        {
            object value = GetValue(args[0]);
            if (value is DataTable)
            {
                // Only a DataTable is accepted; any other type is reported through Assert.Fail
                // with its type name.
                return (value as DataTable).Rows.Count;
            }
            else
            {
                Assert.Fail("{0} not support type={1}", functionName, value.GetType().FullName);
            }
        }
        else if (functionName.ToLower().Equals("getfieldcount"))
        {
            object value = GetValue(args[0]);
            if (value is DataTable)
            {
                string fieldName = args[1] as string;
                string conditions = args[2] as string;
                var table = value as DataTable;
                // Builds a DataTable.Select filter, so conditions must already be in expression
                // syntax: getfieldcount(t, 'STATUS', "'RUN','IDLE'") counts rows matching STATUS
                // in ('RUN','IDLE').
                return table.Select(fieldName + " in (" + conditions + ")").Length;
            }
            else
            {
                Assert.Fail("{0} not support type={1}", functionName, value.GetType().FullName);
            }
        }
        else if (functionName.ToLower().Equals("getfirstrow"))
        {
            object value = GetValue(args[0]);
            DataTable table = value as DataTable;

            if (table != null)
            {
                string fname = args[1] as string;
                // The column is matched without regard to case and its real name is used for the
                // read.
                var fieldName = table.Columns.Cast<DataColumn>().FirstOrDefault(col => col.ColumnName.Equals(fname, StringComparison.OrdinalIgnoreCase))?.ColumnName;
                if (table.Rows.Count > 0 && fieldName != null)
                {
                    return table.Rows[0][fieldName];
                }
                // An empty table or unknown column gives an empty string rather than null.
                return string.Empty;
            }
            else
            {
                Assert.Fail("{0} not support type={1}", functionName, value.GetType().FullName);
            }
        }
        else if (functionName.ToLower().Equals("getfmqvalue"))
        {
            object value = GetValue(args[0]);

            // Each check asserts in turn: a non-null object, a non-empty field name, an MQMessage,
            // and a field present on it.
            AssertExt.assertNotNull(value, $"[{functionName}] object is null, param[0]");

            string fieldName = args[1] as string;
            AssertExt.assertFalse(fieldName.empty(), $"[{functionName}] field is null, param[1]");

            AssertExt.assertTrue(value is MQMessage, $"[{functionName}] not supported object, type=" + value.GetType().FullName);
            
            MQMessage fmq = value as MQMessage;
            bool ok = fmq.HasField(fieldName);
            AssertExt.assertTrue(ok, $"[{functionName}] field is not exist, type=" + value.GetType().FullName + ", field=" + fieldName);

            return fmq.GetField(fieldName);
        }
        else if (functionName.ToLower().Equals("getfmqdata"))
        {
            object value = GetValue(args[0]);

            AssertExt.assertNotNull(value, $"[{functionName}] object is null, param[0]");
            
            AssertExt.assertTrue(value is MQMessage, $"[{functionName}] not supported object, type=" + value.GetType().FullName);

            MQMessage fmq = value as MQMessage;
            // Requires a field named DATA, then returns the parameterless GetField, the same value
            // LINQ.ParseSecs passes to the SECS parser.
            bool ok = fmq.HasField("DATA");
            AssertExt.assertTrue(ok, $"[{functionName}] data field is not exist, type=" + value.GetType().FullName);

            return fmq.GetField();
        }

        Assert.Fail("{0} unknown extension function", functionName);
        return null;
    }
}
