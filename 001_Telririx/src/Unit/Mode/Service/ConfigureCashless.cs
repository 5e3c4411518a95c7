/*
 * Lets a user set the options in the "Cashless" settings group: a cashless device, an asset
 * identifier, a machine type and an operator. Start subscribes to the shell's GptManufacturerApi
 * status event and downloads machine types first, then operators. The moduleStatus field records
 * which download the next completion belongs to. When both downloads succeed, or when the user
 * presses Continue after a failure, DrawSettings fills the combo boxes from the downloaded lists
 * or from the options already stored on each setting. Combo selections write straight into the
 * setting models, and the text box is edited through an embedded on-screen keyboard; OK applies
 * and saves the changes, and Cancel discards them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Telririx.Models;
using Telririx.Unit.Mode.Library.Kiosk;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    /// <summary>
    /// Change Settings.
    /// </summary>
    public class ConfigureCashless : UserControl, IModule
    {
        /// <summary>
        /// Phases of the screen. The status handler uses them to decide which response a completed
        /// request carries, and okButton_Click uses DownloadError to turn OK into Continue.
        /// </summary>
        private enum ModuleStatus
        {
            None,
            GetOperators,
            GetMachineTypes,
            /// <summary>
            /// Entered when a request fails to start, fails to parse, returns null or returns a
            /// non-zero status code.
            /// </summary>
            DownloadError,
            Editing
        }

        //
        // Interfaces.
        //
        private IController controller;
        private IShell shell;
        private ISettings settings;

        //
        // Keyboard form.
        //
        private KeyboardForm keyboardForm;
        /// <summary>
        /// Text box whose keyboard session is open. It is set by textboxControl_Enter and cleared
        /// by keyboardForm_OnComplete, which writes the result only into this box.
        /// </summary>
        private TextBox activeControl;

        //
        // Uses to restart after the settings change.
        //
        private bool changed;

        /// <summary>
        /// Filled from the operators response. While it is null, DrawSettings falls back to the
        /// options already stored on the GptOperatorToken setting.
        /// </summary>
        private List<GptManufacturerOperatorsPayloadItem> gptManufacturerOperatorsPayloadItems;
        /// <summary>
        /// Filled from the machine types response. While it is null, DrawSettings falls back to the
        /// options already stored on the GptMachineTypeToken setting.
        /// </summary>
        private List<GptManufacturerGamesMachineType> gptManufacturerGamesMachineTypes;

        /// <summary>
        /// Models of the "Cashless" group loaded in Start. The combo boxes and the text box keep
        /// these same objects in their Tag and write edits into them.
        /// </summary>
        private List<UnitSettingModel> cashlessSettings;

        private ModuleStatus moduleStatus = ModuleStatus.None;

        //
        // Designer.
        //
        private IContainer components = null;
        private Panel panelHeader;
        private Label titleLabel;
        private Panel loadingPanel;
        private Button cancelButton;
        private Button okButton;
        private Label apiLabel;
        private Label apiStatusLabel;
        private Panel mainPanel;
        private Label label3;
        private Label label2;
        private ComboBox machineTypeComboBox;
        private Label label1;
        private TextBox gptAssetTokenTextBox;
        private ComboBox operatorComboBox;
        private Label label4;
        private ComboBox cashlessDeviceComboBox;

        /// <summary>
        /// Value constructor.
        /// </summary>
        /// <param name="controller">Controller.</param>
        public ConfigureCashless(IController controller)
        {
            InitializeComponent();

            this.Dock = DockStyle.Fill;

            // The keyboard is a non-top-level form hosted as a child control. It stays hidden
            // until a text box is entered and is sized to cover the whole control, and
            // ConfigureCashless_Resize keeps that size in step.
            keyboardForm = new KeyboardForm()
            {
                Visible = false,
                TopLevel = false,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(0, 0),
                ClientSize = this.ClientSize
            };
            keyboardForm.OnComplete += new EventHandler(keyboardForm_OnComplete);

            Controls.Add(keyboardForm);

            // controller and its Shell are dereferenced at once, so neither may be null.
            this.controller = controller;
            shell = controller.Shell;
            settings = shell.Settings;
        }

        //
        // IModule.
        //

        /// <summary>
        /// Startup the user control.
        /// </summary>
        /// <param name="target">Target.</param>
        public void Start(Object target)
        {
            // Loaded before any download starts, so DrawSettings has the models even when both
            // downloads fail.
            cashlessSettings = settings.GetItems("Cashless");

            titleLabel.Text = "Configure Cashless";

            // Only the loading panel with the download labels shows until DrawSettings swaps the
            // panels back. The buttons stay hidden so nothing can be saved mid-download.
            mainPanel.Visible = false;

            cancelButton.Visible = false;
            okButton.Visible = false;

            loadingPanel.Dock = DockStyle.Fill;
            loadingPanel.Visible = true;

            // Subscribed before the request starts so that no status change is missed; End removes
            // the subscription.
            shell.GptManufacturerApi.OnStatusChanged += GptManufacturerApi_OnStatusChanged;

            apiLabel.Text = "Downloading Machine Types";
            apiStatusLabel.Text = String.Empty;
            moduleStatus = ModuleStatus.GetMachineTypes;
            // A false return means the request never started, so no completion event will follow
            // and the error state is entered at once.
            if (!shell.GptManufacturerApi.StartGetMachineTypes())
                SetDownloadErrorState();
        }

        private void GptManufacturerApi_OnStatusChanged(object sender, EventArgs e)
        {
            // Status events may arrive off the UI thread. The handler re-enters itself through
            // Invoke so that label and state changes happen on the control's own thread.
            if (InvokeRequired)
            {
                Invoke(
                    new EventHandler(GptManufacturerApi_OnStatusChanged),
                    new Object[] { sender, e }
                );

                return;
            }

            apiStatusLabel.Text = shell.GptManufacturerApi.Status;

            // Progress updates only refresh the status label; the response is read only once the
            // request is marked complete.
            if (shell.GptManufacturerApi.IsRequestCompleted)
            {
                apiLabel.Text = String.Empty;

                if (moduleStatus == ModuleStatus.GetMachineTypes)
                {
                    GptManufacturerGamesMachineTypesResponse gptManufacturerGamesMachineTypesResponse = null;
                    // A parse exception, a null response and a non-zero StatusCode all lead to the
                    // error state. Each shows its own message in apiStatusLabel.
                    try
                    {
                        gptManufacturerGamesMachineTypesResponse = shell.GptManufacturerApi.ParseGamesMachineTypesResponse();
                    }
                    catch (Exception exception)
                    {
                        apiStatusLabel.Text = exception.Message;
                        SetDownloadErrorState();

                        return;
                    }

                    if (gptManufacturerGamesMachineTypesResponse == null)
                    {
                        apiStatusLabel.Text = "Failed to get machine types ... Check internet connection";
                        SetDownloadErrorState();

                        return;
                    }

                    if (gptManufacturerGamesMachineTypesResponse.StatusCode != 0)
                    {
                        apiStatusLabel.Text = gptManufacturerGamesMachineTypesResponse.StatusMessage;
                        SetDownloadErrorState();

                        return;
                    }

                    gptManufacturerGamesMachineTypes = gptManufacturerGamesMachineTypesResponse.GptManufacturerGamesMachineTypes;

                    apiLabel.Text = "Downloading Operators";
                    apiStatusLabel.Text = String.Empty;
                    moduleStatus = ModuleStatus.GetOperators;
                    // Operators are fetched only after machine types succeed. The next completion
                    // is routed by the GetOperators state set just above.
                    if (!shell.GptManufacturerApi.StartGetOperators())
                        SetDownloadErrorState();
                }
                else if (moduleStatus == ModuleStatus.GetOperators)
                {
                    GptManufacturerOperatorsResponse gptManufacturerOperatorsResponse = null;
                    try
                    {
                        gptManufacturerOperatorsResponse = shell.GptManufacturerApi.ParseOperatorsResponse();
                    }
                    catch (Exception exception)
                    {
                        apiStatusLabel.Text = exception.Message;
                        SetDownloadErrorState();

                        return;
                    }

                    if (gptManufacturerOperatorsResponse == null)
                    {
                        apiStatusLabel.Text = "Failed to get operators ... Check internet connection";
                        SetDownloadErrorState();

                        return;
                    }

                    if (gptManufacturerOperatorsResponse.StatusCode != 0)
                    {
                        apiStatusLabel.Text = gptManufacturerOperatorsResponse.StatusMessage;
                        SetDownloadErrorState();

                        return;
                    }

                    gptManufacturerOperatorsPayloadItems = gptManufacturerOperatorsResponse.Payload;

                    // Both lists are set at this point, so DrawSettings rebuilds both dynamic
                    // combo boxes from fresh data.
                    SetEditingState();
                }
                else
                {
                    // A completion that arrives in any other phase, such as after an error, is
                    // treated as a failure.
                    SetDownloadErrorState();
                }
            }
        }

        /// <summary>
        /// End the user control.
        /// </summary>
        public void End()
        {
            // Unsubscribing stops later API status events from reaching this control once it
            // leaves the screen.
            shell.GptManufacturerApi.OnStatusChanged -= GptManufacturerApi_OnStatusChanged;

            loadingPanel.Controls.Clear();

            mainPanel.Controls.Clear();
        }

        //
        // Support functions.
        //
        private void SetDownloadErrorState()
        {
            // Keeps the loading panel in view with its error message and offers only Continue;
            // Cancel stays hidden.
            moduleStatus = ModuleStatus.DownloadError;

            okButton.Text = "Continue";

            okButton.Visible = true;
            cancelButton.Visible = false;
        }
        /// <summary>
        /// Shows both buttons and draws the settings. It is also reached from Continue after a
        /// failure, when one or both downloaded lists may still be null.
        /// </summary>
        private void SetEditingState()
        {
            moduleStatus = ModuleStatus.Editing;

            okButton.Text = "OK";

            okButton.Visible = true;
            cancelButton.Visible = true;

            DrawSettings();
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // In the error state, OK acts as Continue. It opens the editor with whatever data is
            // available instead of saving.
            if (moduleStatus == ModuleStatus.DownloadError)
            {
                SetEditingState();

                return;
            }

            // Only text boxes are copied here, because combo boxes already wrote their value into
            // the setting in control_SelectedIndexChanged. Labels have no Tag, so their cast
            // yields null and the type test skips them.
            foreach (Control control in mainPanel.Controls)
            {
                UnitSettingModel setting = (UnitSettingModel)control.Tag;

                if (control is TextBox)
                {
                    setting.Value = ((TextBox)control).Text;
                }
            }

            // Changes are applied and then saved; Cancel discards them instead.
            settings.ApplyChanges();
            settings.SaveChanges();

            // When changed is set, the user is offered a restart. Yes exits the application
            // without switching view, and No falls through to the Config view.
            if (changed)
            {
                if (MessageBox.Show(
                    "The software needs to restart in order for changes to take effect",
                    "Restart Now?",
                    MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    Application.Exit();

                    return;
                }
            }

            controller.ChangeView("Config");
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            settings.DiscardChanges();

            controller.ChangeView("Config");
        }

        //
        // Keyboard form.
        //
        private void keyboardForm_OnComplete(object sender, EventArgs e)
        {
            // Only the text box that opened the keyboard is updated, and only when the keyboard
            // closed with OK. activeControl is cleared either way, so a later completion cannot
            // write into it.
            if (activeControl != null)
            {
                if (keyboardForm.DialogResult == DialogResult.OK)
                {
                    activeControl.Text = keyboardForm.InputTextBox.Text;
                }

                activeControl = null;
            }
        }

        //
        // Support functions.
        //
        private void DrawSettings()
        {
            // Each setting is looked up by name and skipped when it is absent from the group.
            // Setting SelectedItem raises SelectedIndexChanged, which writes the matching option's
            // value back into the setting. When no option value equals the stored value, nothing
            // is selected and the stored value is left as it was.
            UnitSettingModel cashlessDeviceModel = cashlessSettings.Find(a => a.Name == "CashlessDevice");
            if (cashlessDeviceModel != null)
            {
                foreach (UnitSettingOptionModel option in cashlessDeviceModel.Options)
                {
                    cashlessDeviceComboBox.Items.Add(option);
                    cashlessDeviceComboBox.ValueMember = "Title";
                    cashlessDeviceComboBox.Tag = cashlessDeviceModel;
                    cashlessDeviceComboBox.SelectedIndexChanged += new EventHandler(control_SelectedIndexChanged);

                    if ((String)option.Value == (String)cashlessDeviceModel.Value)
                    {
                        cashlessDeviceComboBox.SelectedItem = option;
                    }
                }
            }

            UnitSettingModel gptAssetTokenModel = cashlessSettings.Find(a => a.Name == "GptAssetToken");
            if (gptAssetTokenModel != null)
            {
                gptAssetTokenTextBox.Text = (String)gptAssetTokenModel.Value;
                gptAssetTokenTextBox.Tag = gptAssetTokenModel;
                // Enter opens the keyboard when focus arrives; MouseClick covers clicks on a box
                // that already has focus.
                gptAssetTokenTextBox.Enter += new EventHandler(textboxControl_Enter);
                gptAssetTokenTextBox.MouseClick += new MouseEventHandler(textboxControl_MouseClick);
            }

            UnitSettingModel gptMachineTypeTokenModel = cashlessSettings.Find(a => a.Name == "GptMachineTypeToken");
            if (gptMachineTypeTokenModel != null)
            {
                if (gptManufacturerGamesMachineTypes != null)
                {
                    // Downloaded machine types replace the setting's Options. For example, token
                    // abc, description Club and category B3 give the title "Club Cat B3" and the
                    // value "abc,Club,B3". The stored value must equal that whole string for the
                    // item to be preselected.
                    gptMachineTypeTokenModel.Options = new List<UnitSettingOptionModel>();

                    foreach (GptManufacturerGamesMachineType gptManufacturerGamesMachineType in gptManufacturerGamesMachineTypes)
                    {
                        String title = gptManufacturerGamesMachineType.AwpTypeDescription + " Cat " + gptManufacturerGamesMachineType.MachineCategory;
                        String value = gptManufacturerGamesMachineType.MachineTypeToken + ","
                            + gptManufacturerGamesMachineType.AwpTypeDescription + ","
                            + gptManufacturerGamesMachineType.MachineCategory;

                        UnitSettingOptionModel option = new UnitSettingOptionModel(typeof(String))
                        {
                            Name = title,
                            Title = title,
                            Value = value
                        };

                        machineTypeComboBox.Items.Add(option);
                        machineTypeComboBox.ValueMember = "Title";
                        machineTypeComboBox.Tag = gptMachineTypeTokenModel;
                        machineTypeComboBox.SelectedIndexChanged += new EventHandler(control_SelectedIndexChanged);

                        if (value == (String)gptMachineTypeTokenModel.Value)
                        {
                            machineTypeComboBox.SelectedItem = option;
                        }
                    }
                }
                else
                {
                    // Without downloaded data, the options already stored on the setting are shown
                    // instead.
                    foreach (UnitSettingOptionModel option in gptMachineTypeTokenModel.Options)
                    {
                        machineTypeComboBox.Items.Add(option);
                        machineTypeComboBox.ValueMember = "Title";
                        machineTypeComboBox.Tag = gptMachineTypeTokenModel;
                        machineTypeComboBox.SelectedIndexChanged += new EventHandler(control_SelectedIndexChanged);

                        if ((String)option.Value == (String)gptMachineTypeTokenModel.Value)
                        {
                            machineTypeComboBox.SelectedItem = option;
                        }
                    }
                }
            }

            UnitSettingModel gptOperatorTokenModel = cashlessSettings.Find(a => a.Name == "GptOperatorToken");
            if (gptOperatorTokenModel != null)
            {
                if (gptManufacturerOperatorsPayloadItems != null)
                {
                    // Operator option values join token and name. A token x with the name Y is
                    // stored as "x,Y" while only Y is shown.
                    gptOperatorTokenModel.Options = new List<UnitSettingOptionModel>();

                    foreach (GptManufacturerOperatorsPayloadItem gptManufacturerOperatorsPayloadItem in gptManufacturerOperatorsPayloadItems)
                    {
                        String value = gptManufacturerOperatorsPayloadItem.OperatorToken + ","
                            + gptManufacturerOperatorsPayloadItem.OperatorName;
                        UnitSettingOptionModel option = new UnitSettingOptionModel(typeof(String))
                        {
                            Name = gptManufacturerOperatorsPayloadItem.OperatorName,
                            Title = gptManufacturerOperatorsPayloadItem.OperatorName,
                            Value = value
                        };

                        operatorComboBox.Items.Add(option);
                        operatorComboBox.ValueMember = "Title";
                        operatorComboBox.Tag = gptOperatorTokenModel;
                        operatorComboBox.SelectedIndexChanged += new EventHandler(control_SelectedIndexChanged);

                        if (value == (String)gptOperatorTokenModel.Value)
                        {
                            operatorComboBox.SelectedItem = option;
                        }
                    }
                }
                else
                {
                    foreach (UnitSettingOptionModel option in gptOperatorTokenModel.Options)
                    {
                        operatorComboBox.Items.Add(option);
                        operatorComboBox.ValueMember = "Title";
                        operatorComboBox.Tag = gptOperatorTokenModel;
                        operatorComboBox.SelectedIndexChanged += new EventHandler(control_SelectedIndexChanged);

                        if ((String)option.Value == (String)gptOperatorTokenModel.Value)
                        {
                            operatorComboBox.SelectedItem = option;
                        }
                    }
                }
            }

            // Swaps from the loading panel to the editor only after every field has been filled.
            loadingPanel.Visible = false;

            mainPanel.Visible = true;

            cancelButton.Visible = true;
            okButton.Visible = true;
        }

        private void textboxControl_MouseClick(object sender, MouseEventArgs e)
        {
            System.Diagnostics.Trace.WriteLine("textboxControl_MouseClick");

            // Reopens the keyboard on a click, because Enter does not fire again while the box
            // already has focus.
            textboxControl_Enter(sender, EventArgs.Empty);
        }

        private void textboxControl_Enter(object sender, EventArgs e)
        {
            System.Diagnostics.Trace.WriteLine("textboxControl_Enter");

            // sender must be a TextBox whose Tag holds its UnitSettingModel, as DrawSettings sets
            // up. The setting's Title and Format configure the keyboard.
            TextBox textEditControl = (TextBox)sender;
            UnitSettingModel setting = (UnitSettingModel)textEditControl.Tag;

            keyboardForm.Title = "Enter " + setting.Title;
            keyboardForm.Caption = setting.Title;
            keyboardForm.InputTextBox.Text = textEditControl.Text;
            // Remembered so that keyboardForm_OnComplete knows which box receives the typed text.
            activeControl = textEditControl;

            keyboardForm.Start(setting.Format, false, false);
            // Brought to the front so it covers the panels while visible.
            keyboardForm.BringToFront();
            keyboardForm.Visible = true;
        }

        private void control_SelectedIndexChanged(object sender, EventArgs e)
        {
            ComboBox comboEditControl = (ComboBox)sender;
            // Tag is set per setting in DrawSettings; a combo box without a setting model is
            // ignored.
            UnitSettingModel setting = comboEditControl.Tag as UnitSettingModel;

            if (setting != null)
            {
                setting.Value = ((UnitSettingOptionModel)comboEditControl.SelectedItem).Value;
            }
        }

        private void ConfigureCashless_Resize(object sender, EventArgs e)
        {
            // Keeps the hosted keyboard covering the whole client area. The check skips any resize
            // before the keyboard form exists.
            if (keyboardForm != null)
            {
                keyboardForm.ClientSize = ClientSize;
            }
        }

        //
        // Designer.
        //
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The header panel docks to the bottom and holds the title and the OK and Cancel buttons,
        /// and mainPanel fills the rest. loadingPanel sits beneath mainPanel until Start hides
        /// mainPanel and docks loadingPanel to fill. MaxLength 20 on the asset box limits typed
        /// input only, so text copied in from the keyboard form is not cut by it.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelHeader = new Panel();
            this.titleLabel = new Label();
            this.cancelButton = new Button();
            this.okButton = new Button();
            this.loadingPanel = new Panel();
            this.apiStatusLabel = new Label();
            this.apiLabel = new Label();
            this.mainPanel = new Panel();
            this.operatorComboBox = new ComboBox();
            this.label3 = new Label();
            this.label2 = new Label();
            this.machineTypeComboBox = new ComboBox();
            this.label1 = new Label();
            this.gptAssetTokenTextBox = new TextBox();
            this.label4 = new Label();
            this.cashlessDeviceComboBox = new ComboBox();
            this.panelHeader.SuspendLayout();
            this.loadingPanel.SuspendLayout();
            this.mainPanel.SuspendLayout();
            this.SuspendLayout();
            //
            // panelHeader
            //
            this.panelHeader.BackColor = Color.SlateGray;
            this.panelHeader.Controls.Add(this.titleLabel);
            this.panelHeader.Controls.Add(this.cancelButton);
            this.panelHeader.Controls.Add(this.okButton);
            this.panelHeader.Dock = DockStyle.Bottom;
            this.panelHeader.Location = new Point(0, 490);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new Size(800, 110);
            this.panelHeader.TabIndex = 15;
            //
            // titleLabel
            //
            this.titleLabel.AutoSize = true;
            this.titleLabel.Font = new Font("Tahoma", 14.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.titleLabel.ForeColor = Color.White;
            this.titleLabel.Location = new Point(20, 41);
            this.titleLabel.Name = "titleLabel";
            this.titleLabel.Size = new Size(77, 23);
            this.titleLabel.TabIndex = 2;
            this.titleLabel.Text = "{Title}";
            this.titleLabel.TextAlign = ContentAlignment.MiddleRight;
            //
            // cancelButton
            //
            this.cancelButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.cancelButton.BackColor = SystemColors.Control;
            this.cancelButton.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.cancelButton.Location = new Point(474, 15);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(150, 80);
            this.cancelButton.TabIndex = 15;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = false;
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
            //
            // okButton
            //
            this.okButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.okButton.BackColor = SystemColors.Control;
            this.okButton.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.okButton.Location = new Point(630, 15);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(150, 80);
            this.okButton.TabIndex = 14;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = false;
            this.okButton.Click += new EventHandler(this.okButton_Click);
            //
            // loadingPanel
            //
            this.loadingPanel.AutoScroll = true;
            this.loadingPanel.Controls.Add(this.apiStatusLabel);
            this.loadingPanel.Controls.Add(this.apiLabel);
            this.loadingPanel.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.loadingPanel.Location = new Point(78, 104);
            this.loadingPanel.Name = "loadingPanel";
            this.loadingPanel.Size = new Size(650, 343);
            this.loadingPanel.TabIndex = 18;
            //
            // apiStatusLabel
            //
            this.apiStatusLabel.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.apiStatusLabel.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.apiStatusLabel.Location = new Point(0, 301);
            this.apiStatusLabel.Name = "apiStatusLabel";
            this.apiStatusLabel.Size = new Size(650, 42);
            this.apiStatusLabel.TabIndex = 1;
            this.apiStatusLabel.Text = "{apiStatusLabel}";
            this.apiStatusLabel.TextAlign = ContentAlignment.MiddleCenter;
            //
            // apiLabel
            //
            this.apiLabel.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.apiLabel.Font = new Font("Tahoma", 15.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.apiLabel.Location = new Point(0, 239);
            this.apiLabel.Name = "apiLabel";
            this.apiLabel.Size = new Size(650, 42);
            this.apiLabel.TabIndex = 0;
            this.apiLabel.Text = "{apiLabel}";
            this.apiLabel.TextAlign = ContentAlignment.MiddleCenter;
            //
            // mainPanel
            //
            this.mainPanel.AutoScroll = true;
            this.mainPanel.Controls.Add(this.label4);
            this.mainPanel.Controls.Add(this.cashlessDeviceComboBox);
            this.mainPanel.Controls.Add(this.operatorComboBox);
            this.mainPanel.Controls.Add(this.label3);
            this.mainPanel.Controls.Add(this.label2);
            this.mainPanel.Controls.Add(this.machineTypeComboBox);
            this.mainPanel.Controls.Add(this.label1);
            this.mainPanel.Controls.Add(this.gptAssetTokenTextBox);
            this.mainPanel.Dock = DockStyle.Fill;
            this.mainPanel.Location = new Point(0, 0);
            this.mainPanel.Name = "mainPanel";
            this.mainPanel.Size = new Size(800, 490);
            this.mainPanel.TabIndex = 19;
            //
            // operatorComboBox
            //
            this.operatorComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.operatorComboBox.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.operatorComboBox.FormattingEnabled = true;
            this.operatorComboBox.Location = new Point(177, 247);
            this.operatorComboBox.Name = "operatorComboBox";
            this.operatorComboBox.Size = new Size(330, 27);
            this.operatorComboBox.TabIndex = 35;
            //
            // label3
            //
            this.label3.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label3.ForeColor = SystemColors.ControlText;
            this.label3.Location = new Point(31, 251);
            this.label3.Name = "label3";
            this.label3.Size = new Size(140, 23);
            this.label3.TabIndex = 28;
            this.label3.Text = "Operator";
            this.label3.TextAlign = ContentAlignment.MiddleRight;
            //
            // label2
            //
            this.label2.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = SystemColors.ControlText;
            this.label2.Location = new Point(31, 186);
            this.label2.Name = "label2";
            this.label2.Size = new Size(140, 23);
            this.label2.TabIndex = 26;
            this.label2.Text = "Machine Type";
            this.label2.TextAlign = ContentAlignment.MiddleRight;
            //
            // machineTypeComboBox
            //
            this.machineTypeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.machineTypeComboBox.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.machineTypeComboBox.FormattingEnabled = true;
            this.machineTypeComboBox.Location = new Point(177, 183);
            this.machineTypeComboBox.Name = "machineTypeComboBox";
            this.machineTypeComboBox.Size = new Size(330, 27);
            this.machineTypeComboBox.TabIndex = 25;
            //
            // label1
            //
            this.label1.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = SystemColors.ControlText;
            this.label1.Location = new Point(31, 122);
            this.label1.Name = "label1";
            this.label1.Size = new Size(140, 23);
            this.label1.TabIndex = 23;
            this.label1.Text = "Asset Identifier";
            this.label1.TextAlign = ContentAlignment.MiddleRight;
            //
            // gptAssetTokenTextBox
            //
            this.gptAssetTokenTextBox.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.gptAssetTokenTextBox.Location = new Point(177, 119);
            this.gptAssetTokenTextBox.MaxLength = 20;
            this.gptAssetTokenTextBox.Name = "gptAssetTokenTextBox";
            this.gptAssetTokenTextBox.Size = new Size(330, 27);
            this.gptAssetTokenTextBox.TabIndex = 22;
            //
            // label4
            //
            this.label4.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label4.ForeColor = SystemColors.ControlText;
            this.label4.Location = new Point(31, 62);
            this.label4.Name = "label4";
            this.label4.Size = new Size(140, 23);
            this.label4.TabIndex = 37;
            this.label4.Text = "Cashless Device";
            this.label4.TextAlign = ContentAlignment.MiddleRight;
            //
            // cashlessDeviceComboBox
            //
            this.cashlessDeviceComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cashlessDeviceComboBox.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.cashlessDeviceComboBox.FormattingEnabled = true;
            this.cashlessDeviceComboBox.Location = new Point(177, 59);
            this.cashlessDeviceComboBox.Name = "cashlessDeviceComboBox";
            this.cashlessDeviceComboBox.Size = new Size(330, 27);
            this.cashlessDeviceComboBox.TabIndex = 36;
            //
            // ConfigureCashless
            //
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.mainPanel);
            this.Controls.Add(this.loadingPanel);
            this.Controls.Add(this.panelHeader);
            this.Name = "ConfigureCashless";
            this.Size = new Size(800, 600);
            this.Resize += new EventHandler(this.ConfigureCashless_Resize);
            this.panelHeader.ResumeLayout(false);
            this.panelHeader.PerformLayout();
            this.loadingPanel.ResumeLayout(false);
            this.mainPanel.ResumeLayout(false);
            this.mainPanel.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
