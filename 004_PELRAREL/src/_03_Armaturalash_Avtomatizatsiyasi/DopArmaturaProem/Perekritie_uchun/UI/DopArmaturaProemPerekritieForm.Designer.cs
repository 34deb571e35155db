namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Perekritie_uchun.UI
{
    partial class DopArmaturaProemPerekritieForm
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.ListView listViewProems;
        private System.Windows.Forms.ColumnHeader columnProem;

        private System.Windows.Forms.GroupBox groupMain;
        private System.Windows.Forms.GroupBox groupDiagonal;
        private System.Windows.Forms.GroupBox groupStirrup;

        private System.Windows.Forms.Label labelMainDiameter;
        private System.Windows.Forms.Label labelMainCount;
        private System.Windows.Forms.Label labelMainSpacing;
        private System.Windows.Forms.Label labelMainFirstOffset;
        private System.Windows.Forms.Label labelMainAnchorage;

        private System.Windows.Forms.Label labelDiagonalDiameter;
        private System.Windows.Forms.Label labelDiagonalCount;
        private System.Windows.Forms.Label labelDiagonalSpacing;
        private System.Windows.Forms.Label labelDiagonalFirstOffset;
        private System.Windows.Forms.Label labelDiagonalAnchorage;

        private System.Windows.Forms.Label labelStirrupShape;
        private System.Windows.Forms.Label labelStirrupDiameter;
        private System.Windows.Forms.Label labelStirrupCount;
        private System.Windows.Forms.Label labelStirrupSpacing;
        private System.Windows.Forms.Label labelStirrupFirstOffset;
        private System.Windows.Forms.Label labelStirrupAnchorage;

        private System.Windows.Forms.NumericUpDown numericMainDiameter;
        private System.Windows.Forms.NumericUpDown numericMainCount;
        private System.Windows.Forms.NumericUpDown numericMainSpacing;
        private System.Windows.Forms.NumericUpDown numericMainFirstOffset;
        private System.Windows.Forms.NumericUpDown numericMainAnchorage;

        private System.Windows.Forms.CheckBox checkBoxDiagonal;
        private System.Windows.Forms.NumericUpDown numericDiagonalDiameter;
        private System.Windows.Forms.NumericUpDown numericDiagonalCount;
        private System.Windows.Forms.NumericUpDown numericDiagonalSpacing;
        private System.Windows.Forms.NumericUpDown numericDiagonalFirstOffset;
        private System.Windows.Forms.NumericUpDown numericDiagonalAnchorage;

        private System.Windows.Forms.CheckBox checkBoxStirrup;
        private System.Windows.Forms.ComboBox comboBoxStirrupShape;
        private System.Windows.Forms.NumericUpDown numericStirrupDiameter;
        private System.Windows.Forms.NumericUpDown numericStirrupCount;
        private System.Windows.Forms.NumericUpDown numericStirrupSpacing;
        private System.Windows.Forms.NumericUpDown numericStirrupFirstOffset;
        private System.Windows.Forms.NumericUpDown numericStirrupAnchorage;

        private System.Windows.Forms.Button buttonApply;
        private System.Windows.Forms.Button buttonCreate;
        private System.Windows.Forms.Button buttonClose;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.listViewProems = new System.Windows.Forms.ListView();
            this.columnProem = new System.Windows.Forms.ColumnHeader();

            this.groupMain = new System.Windows.Forms.GroupBox();
            this.labelMainDiameter = new System.Windows.Forms.Label();
            this.numericMainDiameter = new System.Windows.Forms.NumericUpDown();
            this.labelMainCount = new System.Windows.Forms.Label();
            this.numericMainCount = new System.Windows.Forms.NumericUpDown();
            this.labelMainSpacing = new System.Windows.Forms.Label();
            this.numericMainSpacing = new System.Windows.Forms.NumericUpDown();
            this.labelMainFirstOffset = new System.Windows.Forms.Label();
            this.numericMainFirstOffset = new System.Windows.Forms.NumericUpDown();
            this.labelMainAnchorage = new System.Windows.Forms.Label();
            this.numericMainAnchorage = new System.Windows.Forms.NumericUpDown();

            this.groupDiagonal = new System.Windows.Forms.GroupBox();
            this.checkBoxDiagonal = new System.Windows.Forms.CheckBox();
            this.labelDiagonalDiameter = new System.Windows.Forms.Label();
            this.numericDiagonalDiameter = new System.Windows.Forms.NumericUpDown();
            this.labelDiagonalCount = new System.Windows.Forms.Label();
            this.numericDiagonalCount = new System.Windows.Forms.NumericUpDown();
            this.labelDiagonalSpacing = new System.Windows.Forms.Label();
            this.numericDiagonalSpacing = new System.Windows.Forms.NumericUpDown();
            this.labelDiagonalFirstOffset = new System.Windows.Forms.Label();
            this.numericDiagonalFirstOffset = new System.Windows.Forms.NumericUpDown();
            this.labelDiagonalAnchorage = new System.Windows.Forms.Label();
            this.numericDiagonalAnchorage = new System.Windows.Forms.NumericUpDown();

            this.groupStirrup = new System.Windows.Forms.GroupBox();
            this.checkBoxStirrup = new System.Windows.Forms.CheckBox();
            this.labelStirrupShape = new System.Windows.Forms.Label();
            this.comboBoxStirrupShape = new System.Windows.Forms.ComboBox();
            this.labelStirrupDiameter = new System.Windows.Forms.Label();
            this.numericStirrupDiameter = new System.Windows.Forms.NumericUpDown();
            this.labelStirrupCount = new System.Windows.Forms.Label();
            this.numericStirrupCount = new System.Windows.Forms.NumericUpDown();
            this.labelStirrupSpacing = new System.Windows.Forms.Label();
            this.numericStirrupSpacing = new System.Windows.Forms.NumericUpDown();
            this.labelStirrupFirstOffset = new System.Windows.Forms.Label();
            this.numericStirrupFirstOffset = new System.Windows.Forms.NumericUpDown();
            this.labelStirrupAnchorage = new System.Windows.Forms.Label();
            this.numericStirrupAnchorage = new System.Windows.Forms.NumericUpDown();

            this.buttonApply = new System.Windows.Forms.Button();
            this.buttonCreate = new System.Windows.Forms.Button();
            this.buttonClose = new System.Windows.Forms.Button();

            this.groupMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericMainDiameter)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericMainCount)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericMainSpacing)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericMainFirstOffset)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericMainAnchorage)).BeginInit();

            this.groupDiagonal.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericDiagonalDiameter)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericDiagonalCount)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericDiagonalSpacing)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericDiagonalFirstOffset)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericDiagonalAnchorage)).BeginInit();

            this.groupStirrup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericStirrupDiameter)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericStirrupCount)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericStirrupSpacing)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericStirrupFirstOffset)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericStirrupAnchorage)).BeginInit();

            this.SuspendLayout();

            // listViewProems
            this.listViewProems.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnProem});
            this.listViewProems.FullRowSelect = true;
            this.listViewProems.GridLines = true;
            this.listViewProems.HideSelection = false;
            this.listViewProems.Location = new System.Drawing.Point(10, 18);
            this.listViewProems.MultiSelect = false;
            this.listViewProems.Name = "listViewProems";
            this.listViewProems.Size = new System.Drawing.Size(301, 473);
            this.listViewProems.TabIndex = 0;
            this.listViewProems.UseCompatibleStateImageBehavior = false;
            this.listViewProems.View = System.Windows.Forms.View.Details;
            this.listViewProems.SelectedIndexChanged += new System.EventHandler(this.listViewProems_SelectedIndexChanged);

            // columnProem
            this.columnProem.Text = "Проём";
            this.columnProem.Width = 320;

            // groupMain
            this.groupMain.Controls.Add(this.labelMainDiameter);
            this.groupMain.Controls.Add(this.numericMainDiameter);
            this.groupMain.Controls.Add(this.labelMainCount);
            this.groupMain.Controls.Add(this.numericMainCount);
            this.groupMain.Controls.Add(this.labelMainSpacing);
            this.groupMain.Controls.Add(this.numericMainSpacing);
            this.groupMain.Controls.Add(this.labelMainFirstOffset);
            this.groupMain.Controls.Add(this.numericMainFirstOffset);
            this.groupMain.Controls.Add(this.labelMainAnchorage);
            this.groupMain.Controls.Add(this.numericMainAnchorage);
            this.groupMain.Location = new System.Drawing.Point(321, 10);
            this.groupMain.Name = "groupMain";
            this.groupMain.Size = new System.Drawing.Size(369, 126);
            this.groupMain.TabIndex = 1;
            this.groupMain.TabStop = false;
            this.groupMain.Text = "Қўшимча стерженлар";

            this.labelMainDiameter.AutoSize = true;
            this.labelMainDiameter.Location = new System.Drawing.Point(13, 24);
            this.labelMainDiameter.Name = "labelMainDiameter";
            this.labelMainDiameter.Size = new System.Drawing.Size(67, 13);
            this.labelMainDiameter.TabIndex = 0;
            this.labelMainDiameter.Text = "Диаметр Ø:";

            this.numericMainDiameter.Location = new System.Drawing.Point(94, 22);
            this.numericMainDiameter.Maximum = new decimal(new int[] { 40, 0, 0, 0 });
            this.numericMainDiameter.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericMainDiameter.Value = new decimal(new int[] { 12, 0, 0, 0 });
            this.numericMainDiameter.Name = "numericMainDiameter";
            this.numericMainDiameter.Size = new System.Drawing.Size(60, 20);
            this.numericMainDiameter.TabIndex = 1;

            this.labelMainCount.AutoSize = true;
            this.labelMainCount.Location = new System.Drawing.Point(176, 24);
            this.labelMainCount.Name = "labelMainCount";
            this.labelMainCount.Size = new System.Drawing.Size(35, 13);
            this.labelMainCount.TabIndex = 2;
            this.labelMainCount.Text = "Сони:";

            this.numericMainCount.Location = new System.Drawing.Point(249, 22);
            this.numericMainCount.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericMainCount.Value = new decimal(new int[] { 3, 0, 0, 0 });
            this.numericMainCount.Name = "numericMainCount";
            this.numericMainCount.Size = new System.Drawing.Size(60, 20);
            this.numericMainCount.TabIndex = 3;

            this.labelMainSpacing.AutoSize = true;
            this.labelMainSpacing.Location = new System.Drawing.Point(13, 56);
            this.labelMainSpacing.Name = "labelMainSpacing";
            this.labelMainSpacing.Size = new System.Drawing.Size(30, 13);
            this.labelMainSpacing.TabIndex = 4;
            this.labelMainSpacing.Text = "Шаг:";

            this.numericMainSpacing.Location = new System.Drawing.Point(94, 54);
            this.numericMainSpacing.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
            this.numericMainSpacing.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericMainSpacing.Value = new decimal(new int[] { 100, 0, 0, 0 });
            this.numericMainSpacing.Name = "numericMainSpacing";
            this.numericMainSpacing.Size = new System.Drawing.Size(60, 20);
            this.numericMainSpacing.TabIndex = 5;

            this.labelMainFirstOffset.AutoSize = true;
            this.labelMainFirstOffset.Location = new System.Drawing.Point(176, 56);
            this.labelMainFirstOffset.Name = "labelMainFirstOffset";
            this.labelMainFirstOffset.Size = new System.Drawing.Size(63, 13);
            this.labelMainFirstOffset.TabIndex = 6;
            this.labelMainFirstOffset.Text = "Бошланиш:";

            this.numericMainFirstOffset.Location = new System.Drawing.Point(249, 54);
            this.numericMainFirstOffset.Maximum = new decimal(new int[] { 2000, 0, 0, 0 });
            this.numericMainFirstOffset.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericMainFirstOffset.Value = new decimal(new int[] { 50, 0, 0, 0 });
            this.numericMainFirstOffset.Name = "numericMainFirstOffset";
            this.numericMainFirstOffset.Size = new System.Drawing.Size(60, 20);
            this.numericMainFirstOffset.TabIndex = 7;

            this.labelMainAnchorage.AutoSize = true;
            this.labelMainAnchorage.Location = new System.Drawing.Point(13, 88);
            this.labelMainAnchorage.Name = "labelMainAnchorage";
            this.labelMainAnchorage.Size = new System.Drawing.Size(41, 13);
            this.labelMainAnchorage.TabIndex = 8;
            this.labelMainAnchorage.Text = "Анкер:";

            this.numericMainAnchorage.Location = new System.Drawing.Point(94, 86);
            this.numericMainAnchorage.Maximum = new decimal(new int[] { 5000, 0, 0, 0 });
            this.numericMainAnchorage.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericMainAnchorage.Value = new decimal(new int[] { 400, 0, 0, 0 });
            this.numericMainAnchorage.Name = "numericMainAnchorage";
            this.numericMainAnchorage.Size = new System.Drawing.Size(60, 20);
            this.numericMainAnchorage.TabIndex = 9;

            // groupDiagonal
            this.groupDiagonal.Controls.Add(this.checkBoxDiagonal);
            this.groupDiagonal.Controls.Add(this.labelDiagonalDiameter);
            this.groupDiagonal.Controls.Add(this.numericDiagonalDiameter);
            this.groupDiagonal.Controls.Add(this.labelDiagonalCount);
            this.groupDiagonal.Controls.Add(this.numericDiagonalCount);
            this.groupDiagonal.Controls.Add(this.labelDiagonalSpacing);
            this.groupDiagonal.Controls.Add(this.numericDiagonalSpacing);
            this.groupDiagonal.Controls.Add(this.labelDiagonalFirstOffset);
            this.groupDiagonal.Controls.Add(this.numericDiagonalFirstOffset);
            this.groupDiagonal.Controls.Add(this.labelDiagonalAnchorage);
            this.groupDiagonal.Controls.Add(this.numericDiagonalAnchorage);
            this.groupDiagonal.Location = new System.Drawing.Point(321, 145);
            this.groupDiagonal.Name = "groupDiagonal";
            this.groupDiagonal.Size = new System.Drawing.Size(369, 158);
            this.groupDiagonal.TabIndex = 2;
            this.groupDiagonal.TabStop = false;
            this.groupDiagonal.Text = "Диагонал арматура";

            this.checkBoxDiagonal.AutoSize = true;
            this.checkBoxDiagonal.Location = new System.Drawing.Point(13, 22);
            this.checkBoxDiagonal.Name = "checkBoxDiagonal";
            this.checkBoxDiagonal.Size = new System.Drawing.Size(61, 17);
            this.checkBoxDiagonal.TabIndex = 0;
            this.checkBoxDiagonal.Text = "Қўшиш";

            this.labelDiagonalDiameter.AutoSize = true;
            this.labelDiagonalDiameter.Location = new System.Drawing.Point(13, 48);
            this.labelDiagonalDiameter.Name = "labelDiagonalDiameter";
            this.labelDiagonalDiameter.Size = new System.Drawing.Size(67, 13);
            this.labelDiagonalDiameter.TabIndex = 1;
            this.labelDiagonalDiameter.Text = "Диаметр Ø:";

            this.numericDiagonalDiameter.Location = new System.Drawing.Point(94, 45);
            this.numericDiagonalDiameter.Maximum = new decimal(new int[] { 40, 0, 0, 0 });
            this.numericDiagonalDiameter.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericDiagonalDiameter.Value = new decimal(new int[] { 12, 0, 0, 0 });
            this.numericDiagonalDiameter.Name = "numericDiagonalDiameter";
            this.numericDiagonalDiameter.Size = new System.Drawing.Size(60, 20);
            this.numericDiagonalDiameter.TabIndex = 2;

            this.labelDiagonalCount.AutoSize = true;
            this.labelDiagonalCount.Location = new System.Drawing.Point(176, 48);
            this.labelDiagonalCount.Name = "labelDiagonalCount";
            this.labelDiagonalCount.Size = new System.Drawing.Size(35, 13);
            this.labelDiagonalCount.TabIndex = 3;
            this.labelDiagonalCount.Text = "Сони:";

            this.numericDiagonalCount.Location = new System.Drawing.Point(249, 46);
            this.numericDiagonalCount.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericDiagonalCount.Value = new decimal(new int[] { 2, 0, 0, 0 });
            this.numericDiagonalCount.Name = "numericDiagonalCount";
            this.numericDiagonalCount.Size = new System.Drawing.Size(60, 20);
            this.numericDiagonalCount.TabIndex = 4;

            this.labelDiagonalSpacing.AutoSize = true;
            this.labelDiagonalSpacing.Location = new System.Drawing.Point(13, 80);
            this.labelDiagonalSpacing.Name = "labelDiagonalSpacing";
            this.labelDiagonalSpacing.Size = new System.Drawing.Size(30, 13);
            this.labelDiagonalSpacing.TabIndex = 5;
            this.labelDiagonalSpacing.Text = "Шаг:";

            this.numericDiagonalSpacing.Location = new System.Drawing.Point(94, 77);
            this.numericDiagonalSpacing.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
            this.numericDiagonalSpacing.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericDiagonalSpacing.Value = new decimal(new int[] { 100, 0, 0, 0 });
            this.numericDiagonalSpacing.Name = "numericDiagonalSpacing";
            this.numericDiagonalSpacing.Size = new System.Drawing.Size(60, 20);
            this.numericDiagonalSpacing.TabIndex = 5;

            this.labelDiagonalFirstOffset.AutoSize = true;
            this.labelDiagonalFirstOffset.Location = new System.Drawing.Point(176, 80);
            this.labelDiagonalFirstOffset.Name = "labelDiagonalFirstOffset";
            this.labelDiagonalFirstOffset.Size = new System.Drawing.Size(63, 13);
            this.labelDiagonalFirstOffset.TabIndex = 6;
            this.labelDiagonalFirstOffset.Text = "Бошланиш:";

            this.numericDiagonalFirstOffset.Location = new System.Drawing.Point(249, 78);
            this.numericDiagonalFirstOffset.Maximum = new decimal(new int[] { 2000, 0, 0, 0 });
            this.numericDiagonalFirstOffset.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericDiagonalFirstOffset.Value = new decimal(new int[] { 50, 0, 0, 0 });
            this.numericDiagonalFirstOffset.Name = "numericDiagonalFirstOffset";
            this.numericDiagonalFirstOffset.Size = new System.Drawing.Size(60, 20);
            this.numericDiagonalFirstOffset.TabIndex = 7;

            this.labelDiagonalAnchorage.AutoSize = true;
            this.labelDiagonalAnchorage.Location = new System.Drawing.Point(13, 115);
            this.labelDiagonalAnchorage.Name = "labelDiagonalAnchorage";
            this.labelDiagonalAnchorage.Size = new System.Drawing.Size(41, 13);
            this.labelDiagonalAnchorage.TabIndex = 8;
            this.labelDiagonalAnchorage.Text = "Анкер:";

            this.numericDiagonalAnchorage.Location = new System.Drawing.Point(94, 113);
            this.numericDiagonalAnchorage.Maximum = new decimal(new int[] { 5000, 0, 0, 0 });
            this.numericDiagonalAnchorage.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericDiagonalAnchorage.Value = new decimal(new int[] { 400, 0, 0, 0 });
            this.numericDiagonalAnchorage.Name = "numericDiagonalAnchorage";
            this.numericDiagonalAnchorage.Size = new System.Drawing.Size(60, 20);
            this.numericDiagonalAnchorage.TabIndex = 9;

            // groupStirrup
            this.groupStirrup.Controls.Add(this.checkBoxStirrup);
            this.groupStirrup.Controls.Add(this.labelStirrupShape);
            this.groupStirrup.Controls.Add(this.comboBoxStirrupShape);
            this.groupStirrup.Controls.Add(this.labelStirrupDiameter);
            this.groupStirrup.Controls.Add(this.numericStirrupDiameter);
            this.groupStirrup.Controls.Add(this.labelStirrupCount);
            this.groupStirrup.Controls.Add(this.numericStirrupCount);
            this.groupStirrup.Controls.Add(this.labelStirrupSpacing);
            this.groupStirrup.Controls.Add(this.numericStirrupSpacing);
            this.groupStirrup.Controls.Add(this.labelStirrupFirstOffset);
            this.groupStirrup.Controls.Add(this.numericStirrupFirstOffset);
            this.groupStirrup.Controls.Add(this.labelStirrupAnchorage);
            this.groupStirrup.Controls.Add(this.numericStirrupAnchorage);
            this.groupStirrup.Location = new System.Drawing.Point(321, 311);
            this.groupStirrup.Name = "groupStirrup";
            this.groupStirrup.Size = new System.Drawing.Size(369, 182);
            this.groupStirrup.TabIndex = 3;
            this.groupStirrup.TabStop = false;
            this.groupStirrup.Text = "Хомут";

            this.checkBoxStirrup.AutoSize = true;
            this.checkBoxStirrup.Location = new System.Drawing.Point(13, 22);
            this.checkBoxStirrup.Name = "checkBoxStirrup";
            this.checkBoxStirrup.Size = new System.Drawing.Size(61, 17);
            this.checkBoxStirrup.TabIndex = 0;
            this.checkBoxStirrup.Text = "Қўшиш";

            this.labelStirrupShape.AutoSize = true;
            this.labelStirrupShape.Location = new System.Drawing.Point(13, 48);
            this.labelStirrupShape.Name = "labelStirrupShape";
            this.labelStirrupShape.Size = new System.Drawing.Size(47, 13);
            this.labelStirrupShape.TabIndex = 1;
            this.labelStirrupShape.Text = "Форма:";

            this.comboBoxStirrupShape.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxStirrupShape.Location = new System.Drawing.Point(94, 45);
            this.comboBoxStirrupShape.Name = "comboBoxStirrupShape";
            this.comboBoxStirrupShape.Size = new System.Drawing.Size(215, 21);
            this.comboBoxStirrupShape.TabIndex = 2;

            this.labelStirrupDiameter.AutoSize = true;
            this.labelStirrupDiameter.Location = new System.Drawing.Point(13, 80);
            this.labelStirrupDiameter.Name = "labelStirrupDiameter";
            this.labelStirrupDiameter.Size = new System.Drawing.Size(67, 13);
            this.labelStirrupDiameter.TabIndex = 3;
            this.labelStirrupDiameter.Text = "Диаметр Ø:";

            this.numericStirrupDiameter.Location = new System.Drawing.Point(94, 77);
            this.numericStirrupDiameter.Maximum = new decimal(new int[] { 40, 0, 0, 0 });
            this.numericStirrupDiameter.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericStirrupDiameter.Value = new decimal(new int[] { 8, 0, 0, 0 });
            this.numericStirrupDiameter.Name = "numericStirrupDiameter";
            this.numericStirrupDiameter.Size = new System.Drawing.Size(60, 20);
            this.numericStirrupDiameter.TabIndex = 4;

            this.labelStirrupCount.AutoSize = true;
            this.labelStirrupCount.Location = new System.Drawing.Point(176, 80);
            this.labelStirrupCount.Name = "labelStirrupCount";
            this.labelStirrupCount.Size = new System.Drawing.Size(35, 13);
            this.labelStirrupCount.TabIndex = 5;
            this.labelStirrupCount.Text = "Сони:";

            this.numericStirrupCount.Location = new System.Drawing.Point(249, 78);
            this.numericStirrupCount.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericStirrupCount.Value = new decimal(new int[] { 3, 0, 0, 0 });
            this.numericStirrupCount.Name = "numericStirrupCount";
            this.numericStirrupCount.Size = new System.Drawing.Size(60, 20);
            this.numericStirrupCount.TabIndex = 6;

            this.labelStirrupSpacing.AutoSize = true;
            this.labelStirrupSpacing.Location = new System.Drawing.Point(13, 112);
            this.labelStirrupSpacing.Name = "labelStirrupSpacing";
            this.labelStirrupSpacing.Size = new System.Drawing.Size(30, 13);
            this.labelStirrupSpacing.TabIndex = 7;
            this.labelStirrupSpacing.Text = "Шаг:";

            this.numericStirrupSpacing.Location = new System.Drawing.Point(94, 109);
            this.numericStirrupSpacing.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
            this.numericStirrupSpacing.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericStirrupSpacing.Value = new decimal(new int[] { 100, 0, 0, 0 });
            this.numericStirrupSpacing.Name = "numericStirrupSpacing";
            this.numericStirrupSpacing.Size = new System.Drawing.Size(60, 20);
            this.numericStirrupSpacing.TabIndex = 8;

            this.labelStirrupFirstOffset.AutoSize = true;
            this.labelStirrupFirstOffset.Location = new System.Drawing.Point(176, 112);
            this.labelStirrupFirstOffset.Name = "labelStirrupFirstOffset";
            this.labelStirrupFirstOffset.Size = new System.Drawing.Size(63, 13);
            this.labelStirrupFirstOffset.TabIndex = 9;
            this.labelStirrupFirstOffset.Text = "Бошланиш:";

            this.numericStirrupFirstOffset.Location = new System.Drawing.Point(249, 109);
            this.numericStirrupFirstOffset.Maximum = new decimal(new int[] { 2000, 0, 0, 0 });
            this.numericStirrupFirstOffset.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericStirrupFirstOffset.Value = new decimal(new int[] { 50, 0, 0, 0 });
            this.numericStirrupFirstOffset.Name = "numericStirrupFirstOffset";
            this.numericStirrupFirstOffset.Size = new System.Drawing.Size(60, 20);
            this.numericStirrupFirstOffset.TabIndex = 10;

            this.labelStirrupAnchorage.AutoSize = true;
            this.labelStirrupAnchorage.Location = new System.Drawing.Point(13, 144);
            this.labelStirrupAnchorage.Name = "labelStirrupAnchorage";
            this.labelStirrupAnchorage.Size = new System.Drawing.Size(41, 13);
            this.labelStirrupAnchorage.TabIndex = 11;
            this.labelStirrupAnchorage.Text = "Анкер:";

            this.numericStirrupAnchorage.Location = new System.Drawing.Point(94, 141);
            this.numericStirrupAnchorage.Maximum = new decimal(new int[] { 5000, 0, 0, 0 });
            this.numericStirrupAnchorage.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericStirrupAnchorage.Value = new decimal(new int[] { 400, 0, 0, 0 });
            this.numericStirrupAnchorage.Name = "numericStirrupAnchorage";
            this.numericStirrupAnchorage.Size = new System.Drawing.Size(60, 20);
            this.numericStirrupAnchorage.TabIndex = 12;

            // Buttons
            this.buttonApply.Location = new System.Drawing.Point(321, 507);
            this.buttonApply.Name = "buttonApply";
            this.buttonApply.Size = new System.Drawing.Size(107, 30);
            this.buttonApply.TabIndex = 4;
            this.buttonApply.Text = "Қўллаш";
            this.buttonApply.UseVisualStyleBackColor = true;
            this.buttonApply.Click += new System.EventHandler(this.buttonApply_Click);

            this.buttonCreate.Location = new System.Drawing.Point(437, 507);
            this.buttonCreate.Name = "buttonCreate";
            this.buttonCreate.Size = new System.Drawing.Size(137, 30);
            this.buttonCreate.TabIndex = 5;
            this.buttonCreate.Text = "Арматурани яратиш";
            this.buttonCreate.UseVisualStyleBackColor = true;
            this.buttonCreate.Click += new System.EventHandler(this.buttonCreate_Click);

            this.buttonClose.Location = new System.Drawing.Point(583, 507);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(107, 30);
            this.buttonClose.TabIndex = 6;
            this.buttonClose.Text = "Ёпиш";
            this.buttonClose.UseVisualStyleBackColor = true;
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);

            // DopArmaturaProemPerekritieForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(703, 548);
            this.Controls.Add(this.listViewProems);
            this.Controls.Add(this.groupMain);
            this.Controls.Add(this.groupDiagonal);
            this.Controls.Add(this.groupStirrup);
            this.Controls.Add(this.buttonApply);
            this.Controls.Add(this.buttonCreate);
            this.Controls.Add(this.buttonClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DopArmaturaProemPerekritieForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Доп арматура проём (перекрытие)";

            this.groupMain.ResumeLayout(false);
            this.groupMain.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericMainDiameter)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericMainCount)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericMainSpacing)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericMainFirstOffset)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericMainAnchorage)).EndInit();

            this.groupDiagonal.ResumeLayout(false);
            this.groupDiagonal.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericDiagonalDiameter)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericDiagonalCount)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericDiagonalSpacing)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericDiagonalFirstOffset)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericDiagonalAnchorage)).EndInit();

            this.groupStirrup.ResumeLayout(false);
            this.groupStirrup.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericStirrupDiameter)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericStirrupCount)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericStirrupSpacing)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericStirrupFirstOffset)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericStirrupAnchorage)).EndInit();

            this.ResumeLayout(false);
        }
    }
}
