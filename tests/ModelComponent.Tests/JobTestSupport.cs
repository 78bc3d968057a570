using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Data;
using ModelComponent;
using ModelFramework;
using Newtonsoft.Json;

/// <summary>
/// Builds jobs as the host does: a Python configuration script run through RunnableComponentFactory,
/// on DBF and CSV input written into a fresh directory. Column specs are "name" (integer),
/// "name:F" (decimal) or "name:C" (text).
/// </summary>
public static class JobTestSupport
{
    public static string NewDirectory()
    {
        string dir = Path.Combine(Path.GetTempPath(), "mc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Writes dir/name.py, a script that writes name.json with the configuration, and returns its path.
    /// </summary>
    public static string WriteConfigScript(string dir, string name, object configuration)
    {
        string script = Path.Combine(dir, name + ".py");
        File.WriteAllText(script, "import json\nconfig = json.loads(r'''" + JsonConvert.SerializeObject(configuration)
            + "''')\nwith open('" + name + ".json', 'w') as f:\n    json.dump(config, f)\n");
        return script;
    }

    public static IRunnableComponent Build(string dir, string name, object configuration)
    {
        return new RunnableComponentFactory(new PythonManager()).CreateRunnableComponent(WriteConfigScript(dir, name, configuration), dir);
    }

    /// <summary>
    /// [name, type letter, width, decimals] of a column spec.
    /// </summary>
    private static object[] Spec(string spec)
    {
        string[] parts = spec.Split(':');
        string type = parts.Length > 1 ? parts[1] : "N";
        return new object[] { parts[0], type, type == "C" ? 20 : type == "F" ? 14 : 10, type == "F" ? 4 : 0 };
    }

    public static List<DbfDataReference.ColumnDefinition> Columns(params string[] specs)
    {
        return specs.Select(Spec).Select(c => new DbfDataReference.ColumnDefinition((string)c[0],
            (DbfDataReference.ColumnDefinition.DbfDataType)((string)c[1])[0], (int)c[2], (int)c[3])).ToList();
    }

    public static void WriteDbf(string path, string[] columns, params object[][] rows)
    {
        var dbf = new DbfDataReference(Path.GetFileNameWithoutExtension(path), path, null);
        using (dbf.OpenFileForWriting(Columns(columns)))
        {
            foreach (var row in rows)
            {
                dbf.WriteRecord(row);
            }
        }
    }

    /// <summary>
    /// A dbf entry of "dataReferences"; output columns are given for a file that the job writes.
    /// </summary>
    public static Dictionary<string, object> DbfReference(string name, string file, params string[] outputColumns)
    {
        var entry = new Dictionary<string, object> { { "name", name }, { "type", "dbf" }, { "file", file } };
        if (outputColumns.Length > 0)
        {
            entry["columns"] = outputColumns.Select(Spec).ToList();
        }
        return entry;
    }

    public static DbfDataReference ReadDbf(string path)
    {
        return new DbfDataReference(Path.GetFileNameWithoutExtension(path), path, null);
    }

    /// <summary>
    /// Writes a CSV skim matrix over zones 1..zones with one value per core for each zone pair.
    /// </summary>
    public static void WriteMatrix(string path, int zones, string[] cores, Func<int, int, double[]> values)
    {
        var lines = new List<string> { "origin,destination," + string.Join(",", cores) };
        for (int o = 1; o <= zones; o++)
        {
            for (int d = 1; d <= zones; d++)
            {
                lines.Add(o + "," + d + "," + string.Join(",", values(o, d).Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture))));
            }
        }
        File.WriteAllLines(path, lines);
    }
}
