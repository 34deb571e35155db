/*
 * Shows a modal settings dialog for rebar display. On construction it fills the process-variant
 * list and sets default control states. Only the Apply button stores a new ArmaturaKakTeloSettings
 * in Settings, sets DialogResult to OK and closes the dialog. The caller should read Settings only
 * after ShowDialog returns OK, because Settings stays null when the dialog is closed any other
 * way. The two radio buttons are enabled only while checkChangeUnobscured is ticked.
 */
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Models;
using PelraRel.Core.UI;
using System;
using System.Windows.Forms;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.UI
{
    public partial class ArmaturaKakTeloForm : PelrarelForm
    {
        /// <summary>
        /// Set only by buttonApply_Click, so it is null until the user presses Apply.
        /// </summary>
        public ArmaturaKakTeloSettings Settings { get; private set; }

        public ArmaturaKakTeloForm()
        {
            InitializeComponent();
            InitializeForm();
        }

        private void InitializeForm()
        {
            this.comboProcessVariant.Items.Clear();

            this.comboProcessVariant.Items.Add(
                "Ойнадаги барча элементларни");

            this.comboProcessVariant.Items.Add(
                "Белгиланган элементларни");

            this.comboProcessVariant.Items.Add(
                "Белгиланган элементлардан ташқари барча элементларни");

            // The index chosen here maps to AllElementsOnView in GetProcessVariant.
            this.comboProcessVariant.SelectedIndex = 0;

            this.checkChangeUnobscured.Checked = true;

            this.radioUnobscured.Checked = true;

            this.radioObscured.Checked = false;

            this.checkProcessCouplers.Checked = true;

            // Runs explicitly because setting Checked to true above does not raise CheckedChanged
            // when the checkbox is already checked.
            UpdateUnobscuredControls();
        }

        private void checkChangeUnobscured_CheckedChanged(
            object sender,
            EventArgs e)
        {
            UpdateUnobscuredControls();
        }

        private void UpdateUnobscuredControls()
        {
            bool enabled =
                this.checkChangeUnobscured.Checked;

            this.radioUnobscured.Enabled =
                enabled;

            this.radioObscured.Enabled =
                enabled;
        }

        private void buttonApply_Click(
            object sender,
            EventArgs e)
        {
            // MakeUnobscured is read from the radio button even when the radios are disabled, so
            // it keeps whatever state they last had.
            Settings =
                new ArmaturaKakTeloSettings
                {
                    ChangeUnobscured =
                        this.checkChangeUnobscured.Checked,

                    MakeUnobscured =
                        this.radioUnobscured.Checked,

                    ProcessCouplers =
                        this.checkProcessCouplers.Checked,

                    ProcessVariant =
                        GetProcessVariant()
                };

            DialogResult = DialogResult.OK;

            Close();
        }

        /// <summary>
        /// The case numbers follow the order of the items added in InitializeForm; reordering those
        /// items changes the mapping. Index 0, or -1 when nothing is selected, falls to the default
        /// AllElementsOnView.
        /// </summary>
        private ElementsProcessVariant
            GetProcessVariant()
        {
            switch (this.comboProcessVariant.SelectedIndex)
            {
                case 1:
                    return ElementsProcessVariant
                        .SelectedElements;

                case 2:
                    return ElementsProcessVariant
                        .AllButSelectedElementsOnView;

                default:
                    return ElementsProcessVariant
                        .AllElementsOnView;
            }
        }
    }
}
