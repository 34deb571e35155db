/*
 * Plain settable record pairing a column's id and mark with its optional section and base plate
 * result.
 */
namespace PelraRel.Steel.Calc;

public class ColumnBaseItem
{
    public string ColumnId { get; set; } = "";
    public string Mark { get; set; } = "";
    public ColumnSection? Section { get; set; }
    public BasePlateResult? Result { get; set; }
}
