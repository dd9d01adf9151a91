// Stand-in for sct.exe's command line: the comparison program itself is an outside Windows program
// that can't be had here. It takes only the arguments that SctMcpServer passes, reads the saved
// comparisons from comparisons.json beside it and compares the two stored database schemas.
// It writes nothing to stdout, which is the server's protocol stream.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Sct
{
    internal static class Program
    {
        private static readonly string[] ObjectTypes = { "tables", "procedures", "functions", "views", "triggers", "relationships" };
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        // Exit codes: 0 = success, 2 = invalid arguments, 3 = comparison id not found, 6 = output file not written.
        private static int Main(string[] args)
        {
            string command = null;
            string jsonOut = null;
            int compId = 0;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "/ListSavedComps") command = args[i];
                else if (args[i] == "/RunSavedComp" && i + 1 < args.Length && int.TryParse(args[i + 1], out compId)) command = args[i++];
                else if (args[i].StartsWith("/JsonOut:")) jsonOut = args[i].Substring("/JsonOut:".Length);
                else if (args[i] != "/quiet") return 2;
            }
            if (command == null || string.IsNullOrEmpty(jsonOut)) return 2;

            var saved = ((object[])Json.DeserializeObject(File.ReadAllText(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "comparisons.json")))).Cast<Dictionary<string, object>>();
            object result;
            if (command == "/ListSavedComps")
            {
                result = saved.Select(c => new Dictionary<string, object> { { "id", c["id"] }, { "name", c["name"] } }).ToList();
            }
            else
            {
                Dictionary<string, object> comp = saved.FirstOrDefault(c => Convert.ToInt32(c["id"]) == compId);
                if (comp == null) return 3;
                result = Compare(comp);
            }

            try { File.WriteAllText(jsonOut, Json.Serialize(result), new UTF8Encoding(false)); }
            catch { return 6; }
            return 0;
        }

        private static Dictionary<string, object> Compare(Dictionary<string, object> comp)
        {
            var differences = new Dictionary<string, object>();
            foreach (string type in ObjectTypes)
            {
                Dictionary<string, object> objects1 = Objects(comp, "database1", type);
                Dictionary<string, object> objects2 = Objects(comp, "database2", type);
                differences[type] = new Dictionary<string, object>
                {
                    { "onlyInDatabase1", objects1.Keys.Where(n => !objects2.ContainsKey(n)).ToList() },
                    { "onlyInDatabase2", objects2.Keys.Where(n => !objects1.ContainsKey(n)).ToList() },
                    { "different", objects1.Keys.Where(n => objects2.ContainsKey(n) && !Equals(objects1[n], objects2[n])).ToList() }
                };
            }
            return new Dictionary<string, object> { { "id", comp["id"] }, { "name", comp["name"] }, { "differences", differences } };
        }

        // The object names of one type in one database, each with its definition.
        private static Dictionary<string, object> Objects(Dictionary<string, object> comp, string database, string type)
        {
            var schema = (Dictionary<string, object>)comp[database];
            return schema.ContainsKey(type) ? (Dictionary<string, object>)schema[type] : new Dictionary<string, object>();
        }
    }
}
