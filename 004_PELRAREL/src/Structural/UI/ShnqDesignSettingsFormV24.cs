/*
 * Dialog for SHNQ column design inputs: concrete class, longitudinal rebar class, bar diameter,
 * cover and an effective length l0 in metres. The inputs become a ColumnDesignSettingsV24 and a
 * separate L0m value only when OK is clicked. ColumnSettings therefore stays null after Cancel,
 * and callers must check DialogResult before reading it. The note names the column parameters
 * expected to supply the design forces.
 */
using System.Drawing;
using System.Windows.Forms;
using PELRAREL.Structural.DesignCodes.Uzbekistan.SHNQ2030124;

namespace PELRAREL.Structural.UI;

public sealed class ShnqDesignSettingsFormV24 : Form
{
    private readonly ComboBox _concrete;
    private readonly ComboBox _rebar;
    private readonly NumericUpDown _barDia;
    private readonly NumericUpDown _cover;
    private readonly NumericUpDown _l0;

    public ColumnDesignSettingsV24? ColumnSettings { get; private set; }
    public double L0m { get; private set; }

    public ShnqDesignSettingsFormV24()
    {
        Text = "PelraRel — Колонна ҳисоби (ШНҚ 2.03.01-24)";
        Width = 620; Height = 430; StartPosition = FormStartPosition.CenterParent;

        var grid = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, Padding=new Padding(14) };
        // DropDownList limits the choice to the listed items, so the Text read in the OK handler
        // is always one of these class names. B25 is preselected here and A500 below.
        _concrete = new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList, Width=180 };
        _concrete.Items.AddRange(new object[] { "B20","B25","B30","B35","B40","B45","B50","B60" });
        _concrete.SelectedItem="B25";
        _rebar = new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList, Width=180 };
        _rebar.Items.AddRange(new object[] { "A240","A300","A400","A500","A600" });
        _rebar.SelectedItem="A500";
        // Bar diameter defaults to 20 mm in 2 mm steps and cover to 40 mm in 5 mm steps, both as
        // whole numbers. l0 defaults to 3 m with two decimals and 0.1 m steps.
        _barDia = Num(20,10,40,2);
        _cover = Num(40,20,100,5);
        _l0 = Num(3,0.5m,20,0.1m,2);

        Add(grid,"Бетон синфи",_concrete,0);
        Add(grid,"Бўйлама арматура синфи",_rebar,1);
        Add(grid,"Стержень диаметри, мм",_barDia,2);
        Add(grid,"Ҳимоя қатлами, мм",_cover,3);
        Add(grid,"Ҳисобий узунлик l0, м (параметр бўлмаса)",_l0,4);

        var note=new Label
        {
            Text="Кучлар колонна параметрларидан: PELRAREL_N_DESIGN_KN (сиқилиш, мусбат), PELRAREL_MX_DESIGN_KNM, PELRAREL_MY_DESIGN_KNM, PELRAREL_M_LONGTERM_KNM, PELRAREL_L0_M.\n"+
                  "Танлов Mx ва My учун алоҳида, кейин периметр стерженлари билан N–Mx–My текширилади.",
            AutoSize=true
        };
        // The note sits in row 5 and spans both columns, so its two-line text is not squeezed into
        // the label column.
        grid.Controls.Add(note,0,5); grid.SetColumnSpan(note,2);

        var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=50,FlowDirection=FlowDirection.RightToLeft};
        var ok=new Button{Text="OK",Width=100}; var cancel=new Button{Text="Бекор қилиш",Width=100};
        ok.Click+=(_,_)=>{
            // A new settings object is built on every OK click from the current control values.
            ColumnSettings=new ColumnDesignSettingsV24
            {
                ConcreteClass=_concrete.Text, RebarClass=_rebar.Text,
                BarDiameterMm=(double)_barDia.Value, CoverMm=(double)_cover.Value,
                CompressionSteelCoverMm=(double)_cover.Value
            };
            L0m=(double)_l0.Value; DialogResult=DialogResult.OK; Close();
        };
        cancel.Click+=(_,_)=>{DialogResult=DialogResult.Cancel;Close();};
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
        Controls.Add(grid); Controls.Add(buttons);
    }

    /// <summary>
    /// Value is assigned before Minimum and Maximum, so a start value must already lie in
    /// NumericUpDown's default 0–100 range. The values 20, 40 and 3 do, and each later bound pair
    /// still contains its value.
    /// </summary>
    private static NumericUpDown Num(decimal value,decimal min,decimal max,decimal inc,int decimals=0)
        => new() { Value=value, Minimum=min, Maximum=max, Increment=inc, DecimalPlaces=decimals, Width=160 };

    private static void Add(TableLayoutPanel t,string label,Control c,int row)
    {
        t.Controls.Add(new Label { Text=label, AutoSize=true, TextAlign=ContentAlignment.MiddleLeft },0,row);
        t.Controls.Add(c,1,row);
    }
}
