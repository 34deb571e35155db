namespace PELRAREL.Structural.Update;

using System.IO;
using System.Text;

public static class PelrarelSharedParameterFileWriterV29
{
    // IMPORTANT:
    // Do NOT edit this builder unless you intentionally update the generated
    // PELRAREL shared-parameter text file format.
    public static string BuildContent()
    {
        var sb = new StringBuilder();

        // Revit expects a specific shared-parameter text header. Missing or altered
        // header/columns can leave AddParameter without a bindable definition.
        sb.AppendLine("# This is a Revit shared parameter file.");
        sb.AppendLine("# Do not edit manually unless you know the Revit format.");

        sb.AppendLine("*META\tVERSION\tMINVERSION");
        sb.AppendLine("META\t2\t1");

        sb.AppendLine("*GROUP\tID\tNAME");
        sb.AppendLine("GROUP\t1\tPELRAREL Structural");

        sb.AppendLine("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE");

        var index = 0;

        // PelrarelSharedParameterCatalogV29 is the single source of truth for the
        // parameter names, types, and target categories.
        foreach (var p in PelrarelSharedParameterCatalogV29.All)
        {
            index++;

            var guid = StableGuid(index).ToString();
            var dataType = string.Equals(p.DataType, "Number", StringComparison.OrdinalIgnoreCase)
                ? "NUMBER"
                : "TEXT";

            // PARAM GUID NAME DATATYPE DATACATEGORY GROUP VISIBLE DESCRIPTION USERMODIFIABLE
            sb.AppendLine(
                $"PARAM\t{guid}\t{p.Name}\t{dataType}\t\t1\t1\tPELRAREL Structural\t1");
        }

        return sb.ToString();
    }

    public static string EnsureFile(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
            throw new ArgumentException(nameof(folderPath));

        Directory.CreateDirectory(folderPath);

        var path = Path.Combine(folderPath, "PELRAREL_Structural_SharedParameters.txt");

        File.WriteAllText(path, BuildContent(), Encoding.Unicode);

        return path;
    }

    private static Guid StableGuid(int index)
    {
        // Stable deterministic GUIDs.
        return Guid.Parse($"b1a20000-5a7d-4b9d-9c2e-{index:D12}");
    }
}
