using System.ComponentModel.Design;
using System.Drawing;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.UI
{
    partial class ArmaturaKakTeloForm
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.GroupBox groupUnobscured;
        private System.Windows.Forms.CheckBox checkChangeUnobscured;
        private System.Windows.Forms.RadioButton radioUnobscured;
        private System.Windows.Forms.RadioButton radioObscured;

        private System.Windows.Forms.CheckBox checkProcessCouplers;

        private System.Windows.Forms.Label labelProcess;
        private System.Windows.Forms.ComboBox comboProcessVariant;

        private System.Windows.Forms.Button buttonApply;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.groupUnobscured = new System.Windows.Forms.GroupBox();
            this.checkChangeUnobscured = new System.Windows.Forms.CheckBox();
            this.radioUnobscured = new System.Windows.Forms.RadioButton();
            this.radioObscured = new System.Windows.Forms.RadioButton();
            this.checkProcessCouplers = new System.Windows.Forms.CheckBox();
            this.labelProcess = new System.Windows.Forms.Label();
            this.comboProcessVariant = new System.Windows.Forms.ComboBox();
            this.buttonApply = new System.Windows.Forms.Button();
            this.groupUnobscured.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupUnobscured
            // 
            this.groupUnobscured.Controls.Add(this.checkChangeUnobscured);
            this.groupUnobscured.Controls.Add(this.radioUnobscured);
            this.groupUnobscured.Controls.Add(this.radioObscured);
            this.groupUnobscured.Location = new System.Drawing.Point(17, 12);
            this.groupUnobscured.Name = "groupUnobscured";
            this.groupUnobscured.Size = new System.Drawing.Size(310, 125);
            this.groupUnobscured.TabIndex = 0;
            this.groupUnobscured.TabStop = false;
            // 
            // checkChangeUnobscured
            // 
            this.checkChangeUnobscured.AutoSize = true;
            this.checkChangeUnobscured.Location = new System.Drawing.Point(10, 23);
            this.checkChangeUnobscured.Name = "checkChangeUnobscured";
            this.checkChangeUnobscured.Size = new System.Drawing.Size(222, 19);
            this.checkChangeUnobscured.TabIndex = 0;
            this.checkChangeUnobscured.Text = "Арматураларни тўсиқсиз кўрсатиш";
            this.checkChangeUnobscured.UseVisualStyleBackColor = true;
            this.checkChangeUnobscured.CheckedChanged += new System.EventHandler(this.checkChangeUnobscured_CheckedChanged);
            // 
            // radioUnobscured
            // 
            this.radioUnobscured.AutoSize = true;
            this.radioUnobscured.Location = new System.Drawing.Point(20, 58);
            this.radioUnobscured.Name = "radioUnobscured";
            this.radioUnobscured.Size = new System.Drawing.Size(179, 19);
            this.radioUnobscured.TabIndex = 1;
            this.radioUnobscured.TabStop = true;
            this.radioUnobscured.Text = "Тўсилмаган ҳолда кўрсатиш";
            this.radioUnobscured.UseVisualStyleBackColor = true;
            // 
            // radioObscured
            // 
            this.radioObscured.AutoSize = true;
            this.radioObscured.Location = new System.Drawing.Point(20, 92);
            this.radioObscured.Name = "radioObscured";
            this.radioObscured.Size = new System.Drawing.Size(165, 19);
            this.radioObscured.TabIndex = 2;
            this.radioObscured.TabStop = true;
            this.radioObscured.Text = "Тўсилган ҳолда кўрсатиш";
            this.radioObscured.UseVisualStyleBackColor = true;
            // 
            // checkProcessCouplers
            // 
            this.checkProcessCouplers.AutoSize = true;
            this.checkProcessCouplers.Location = new System.Drawing.Point(17, 150);
            this.checkProcessCouplers.Name = "checkProcessCouplers";
            this.checkProcessCouplers.Size = new System.Drawing.Size(247, 19);
            this.checkProcessCouplers.TabIndex = 3;
            this.checkProcessCouplers.Text = "Арматура боғловчиларини қайта ишлаш";
            this.checkProcessCouplers.UseVisualStyleBackColor = true;
            // 
            // labelProcess
            // 
            this.labelProcess.AutoSize = true;
            this.labelProcess.Location = new System.Drawing.Point(17, 184);
            this.labelProcess.Name = "labelProcess";
            this.labelProcess.Size = new System.Drawing.Size(88, 15);
            this.labelProcess.TabIndex = 4;
            this.labelProcess.Text = "Қайта ишлаш:";
            // 
            // comboProcessVariant
            // 
            this.comboProcessVariant.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboProcessVariant.FormattingEnabled = true;
            this.comboProcessVariant.Location = new System.Drawing.Point(107, 180);
            this.comboProcessVariant.Name = "comboProcessVariant";
            this.comboProcessVariant.Size = new System.Drawing.Size(210, 23);
            this.comboProcessVariant.TabIndex = 5;
            // 
            // buttonApply
            // 
            this.buttonApply.Location = new System.Drawing.Point(127, 220);
            this.buttonApply.Name = "buttonApply";
            this.buttonApply.Size = new System.Drawing.Size(90, 30);
            this.buttonApply.TabIndex = 6;
            this.buttonApply.Text = "Қўллаш";
            this.buttonApply.UseVisualStyleBackColor = true;
            this.buttonApply.Click += new System.EventHandler(this.buttonApply_Click);
            // 
            // ArmaturaKakTeloForm
            // 
            this.AcceptButton = this.buttonApply;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(344, 261);
            this.Controls.Add(this.buttonApply);
            this.Controls.Add(this.comboProcessVariant);
            this.Controls.Add(this.labelProcess);
            this.Controls.Add(this.checkProcessCouplers);
            this.Controls.Add(this.groupUnobscured);
            this.Font = new System.Drawing.Font("GOST Common", 8.999999F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ArmaturaKakTeloForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "АРМАТУРАЛАРНИ КЎРСАТИШ";
            this.groupUnobscured.ResumeLayout(false);
            this.groupUnobscured.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
