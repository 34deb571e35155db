/*
 * Collects a text record for each rebar without a found host, keeps the records in memory, and
 * writes them all to a time-stamped file under Documents\PelraRel when Save is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;

namespace PelraRel;

/// <summary>Ҳости топилмаган арматуралар журнали.</summary>
public class LoggerService
{
    readonly List<string> _lines = new();

    public void AddHostNotFound(Element rebar)
    {
        if (rebar == null) return;

        string typeName = "";
        ElementId typeId = rebar.GetTypeId();
        // The type name stays empty when the element has no type, or when the lookup does not
        // return an ElementType.
        if (typeId != ElementId.InvalidElementId)
        {
            if (rebar.Document.GetElement(typeId) is ElementType type)
                typeName = type.Name;
        }

        // Each record is exactly seven lines, counting the blank one. Save divides the line count
        // by seven to report the number of rebars, so the record length and that divisor must stay
        // in step.
        _lines.Add("----------------------------------------");
        _lines.Add($"Time      : {DateTime.Now}");
        _lines.Add($"ElementId : {rebar.Id.Value}");
        _lines.Add("UniqueId  : " + rebar.UniqueId);
        _lines.Add("Category  : " + rebar.Category?.Name);
        _lines.Add("Type      : " + typeName);
        _lines.Add("");
    }

    public string Save()
    {
        // Returns null and writes no file when nothing was logged.
        if (_lines.Count == 0) return null;

        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PelraRel");
        if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder);

        string path = Path.Combine(folder, $"HostMappingLog_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        List<string> output = new()
        {
            "PelraRel - Host Mapping Log",
            DateTime.Now.ToString(),
            "",
            $"Host topilmagan armaturalar: {_lines.Count / 7}",
            ""
        };
        output.AddRange(_lines);
        File.WriteAllLines(path, output);
        return path;
    }
}
