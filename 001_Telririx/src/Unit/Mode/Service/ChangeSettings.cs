/*
 * Shows one section's settings as rows of editable controls and writes them back through the
 * shared ISettings object. Start records the section and calls DrawSettings, which turns each
 * setting into a label plus a toggle button, drop-down list or text box, storing the setting in
 * the control's Tag. Toggle and drop-down edits write the setting value at once. Text boxes are
 * edited through an embedded on-screen keyboard and are copied back only when OK is pressed. OK
 * then applies and saves, Cancel discards, and both switch the controller to the "Config" view.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using Telririx.Models;
using Telririx.Unit.Shell.Interfaces;
using Telririx.Unit.Mode.Library.Kiosk;
using System.Diagnostics;
using System.Collections.Generic;

namespace Telririx.Unit.Mode.Service
{
    public partial class ChangeSettings
        : UserControl, IModule
    {
        #region Fields (6) 

        /// <summary>
        /// Source of the shell, and the target of ChangeView when OK or Cancel ends the session.
        /// </summary>
        IController controller;
        IShell shell;
        /// <summary>
        /// Settings store taken from the shell once, in the constructor; drawing, saving and
        /// discarding all work on this same object.
        /// </summary>
        ISettings settings;
        KeyboardForm keyboardForm;
        /// <summary>
        /// Text box the keyboard is currently editing; set when the keyboard opens and reset to
        /// null on completion, so a result is copied into exactly one box.
        /// </summary>
        TextBox activeControl;
        /// <summary>
        /// Section name passed to GetItems; null when Start received something other than a string.
        /// </summary>
        string section;

        #endregion Fields 

        #region Constructors (1) 

        public ChangeSettings(IController controller)
        {
            // Designer controls must exist first, because ClientSize is read below to size the
            // keyboard.
            InitializeComponent();
            Dock = DockStyle.Fill;

            keyboardForm = new KeyboardForm();
            keyboardForm.Visible    = false;
            // A form with TopLevel false can be added to Controls as a child, so the keyboard is
            // drawn inside this control rather than as a separate window.
            keyboardForm.TopLevel   = false;
            keyboardForm.StartPosition = FormStartPosition.Manual;
            keyboardForm.Location = new Point(0,0);
            // Same size as this control and placed at (0,0), so it covers both panels;
            // ChangeSettings_Resize keeps the sizes matched afterwards.
            keyboardForm.ClientSize = this.ClientSize;

            keyboardForm.OnComplete += new EventHandler(keyboardForm_OnComplete);            
            Controls.Add(keyboardForm);

            this.controller = controller;
            shell = controller.Shell;
            settings = shell.Settings;            
        }

        #endregion Constructors 

        #region Methods (11) 

        public void Start(object target)
        {
            // For example, target "Network" gives the title "Change Network Settings"; any
            // non-string target, including null, clears the section.
            if (target is string)
            {
                section = (string)target;
                labelTitle.Text = string.Format("Change {0} Settings", section);
            }
            else {
                section = null;
                labelTitle.Text = "Change Settings";
            }

            DrawSettings();
        }

        public void End()
        {
            // Removes the generated rows; Start draws them again, so controls from a previous
            // section never remain.
            mainPanel.Controls.Clear();                      
        }

        /// <summary>
        /// Handles click event of RETURN control.
        /// </summary>
        /// <param name="sender">Raising object.</param>
        /// <param name="e">Optional event arguments.</param>
        void buttonReturn_Click(object sender, EventArgs e)
        {
            #region Save Unit Settings

            // Only text box values are copied here, because toggles and drop-downs already wrote
            // their setting in their change handlers.
            foreach (Control c in mainPanel.Controls)
            {
                UnitSettingModel setting = (UnitSettingModel)c.Tag;

                if (c is TextBox)
                {
                    setting.Value = ((TextBox)c).Text;
                }                                                            
            }

            // Apply runs before save, and both act on the values written by this loop and by the
            // earlier change handlers.
            settings.ApplyChanges();
            settings.SaveChanges();

            #endregion
            
            controller.ChangeView("Config", null);
        }

        /// <summary>
        /// Cancels the current edit session.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void buttonCancel_Click(object sender, EventArgs e)
        {
            // Nothing is copied from the text boxes here, so keyboard edits are dropped, while
            // toggle and drop-down changes already written to the settings are left to
            // DiscardChanges.
            settings.DiscardChanges();
            controller.ChangeView("Config", null);
        }

        /// <summary>
        /// Handles Complete event of Keyboard.
        /// </summary>
        /// <param name="sender">Raising object.</param>
        /// <param name="e">Optional event arguments.</param>
        void keyboardForm_OnComplete(object sender, EventArgs e)
        {
            if (activeControl != null)
            {
                // Any result other than OK leaves the text box unchanged.
                if (keyboardForm.DialogResult == DialogResult.OK)
                {
                    activeControl.Text = keyboardForm.InputTextBox.Text;
                }

                // Cleared whether or not the input was accepted, so a later completion cannot
                // write into this box.
                activeControl = null;
            }
        }

        /// <summary>
        /// Draws the current unit settings.
        /// </summary>
        private void DrawSettings()
        {
            // Clears old rows so that redrawing does not stack a second set of controls.
            mainPanel.Controls.Clear();

            Font controlFont = new Font("Tahoma", 12F);

            // Rows begin at y 15, or at 50 when there are fewer than ten settings, and each row
            // moves down 45 pixels; labels sit at x 15 and are 200 wide, so editors start at x
            // 255. With three settings the rows sit at y 50, 95 and 140 and the footer at 185.
            int curlabelY   = 15;
            int curLabelX   = 15;

            int controlXMargin = 40;
            int controlYMargin = 45;

            if (settings.GetItems(section).Count < 10)
            {
                curlabelY = 50;
            }

            #region Build Unit Settings

            foreach (UnitSettingModel setting in settings.GetItems(section))
            {
                List<UnitSettingOptionModel> options = setting.Options;
                
                Label lblSetting = new Label();
                lblSetting.Text    = setting.Title;
                lblSetting.Location  = new Point(curLabelX, curlabelY);
                lblSetting.Width    = 200;
                lblSetting.TextAlign = ContentAlignment.MiddleLeft;

                mainPanel.Controls.Add(lblSetting);                

                #region Build Boolean Control
                // The value decides the editor: a bool gives a toggle button, a non-empty option
                // list gives a drop-down, a string gives a text box, and any other value gets only
                // its label.
                if (setting.Value is bool)
                {                
                    bool toggled = (bool)setting.Value;

                    CheckBox controlCheckBox       = new CheckBox();
                    controlCheckBox.Tag            = setting;
                    controlCheckBox.Checked        = toggled;
                    controlCheckBox.Width          = 120;
                    controlCheckBox.Text           = (toggled ? "Enabled" : "Disabled");
                    controlCheckBox.Appearance     = Appearance.Button;
                    controlCheckBox.TextAlign      = ContentAlignment.MiddleCenter;
                    // The editor's Y is the label's Y plus half the label height minus half the
                    // editor height, which centres it on the label's row.
                    controlCheckBox.Location       = new Point(lblSetting.Right + controlXMargin, lblSetting.Location.Y + lblSetting.Height/2 - controlCheckBox.Height/2);
                    // Hooked after Checked is set, so the initial state does not fire the handler.
                    controlCheckBox.CheckedChanged += new EventHandler(checkbox_CheckedChanged);
                    
                    mainPanel.Controls.Add(controlCheckBox);
                }
                #endregion
                #region Build Combobox Control
                else if(options.Count > 0)
                {
                    ComboBox settingCombo           = new ComboBox();
                    settingCombo.DropDownStyle      = ComboBoxStyle.DropDownList;
                    settingCombo.Font               = controlFont;
                    settingCombo.Tag                = setting;
                    settingCombo.Width              = 300;
                    settingCombo.Location           = new Point(lblSetting.Right + controlXMargin, lblSetting.Location.Y + lblSetting.Height / 2 - settingCombo.Height / 2);

                    if (options.Count > 0)
                    {
                        // Each option is added, and the one whose value equals the current setting
                        // value, compared as bool, int or string, becomes selected; if none
                        // matches, the list starts with no selection.
                        foreach (UnitSettingOptionModel option in options)
                        {
                            settingCombo.Items.Add(option);
                            settingCombo.ValueMember    = "Title";

                            if (setting.Value is bool)
                            {
                                if ((bool)option.Value == (bool)setting.Value)
                                {
                                    settingCombo.SelectedItem = option;
                                }
                            }
                            else if (setting.Value is int)
                            {
                                if ((int)option.Value == (int)setting.Value)
                                {
                                    settingCombo.SelectedItem = option;
                                }
                            }
                            else if (setting.Value is string)
                            {
                                if ((string)option.Value == (string)setting.Value)
                                {
                                    settingCombo.SelectedItem = option;
                                }
                            }
                        }
                    }
                    else
                    {
                        settingCombo.DropDownStyle  = ComboBoxStyle.DropDown;
                        settingCombo.Enabled        = false;
                        settingCombo.SelectedText   = setting.Value.ToString();
                    }
                                        
                    // Hooked after the initial SelectedItem is set, so filling the list does not
                    // write back to the setting.
                    settingCombo.SelectedIndexChanged += new EventHandler(control_SelectedIndexChanged);
                    mainPanel.Controls.Add(settingCombo);

                    // An empty label placed 40 pixels to the right of the drop-down, on the same
                    // row.
                    Label lblFormat = new Label();
                    lblFormat.AutoSize  = true;
                    lblFormat.TextAlign = ContentAlignment.MiddleLeft;
                    lblFormat.Location  = new Point(settingCombo.Right + controlXMargin, lblSetting.Location.Y);
                    lblFormat.Text      = string.Empty;

                    mainPanel.Controls.Add(lblFormat);
                }
                #endregion
                #region Build Textbox Control
                else if (setting.Value is string)
                {
                    Trace.WriteLine("String setting");
                    TextBox txtSetting          = new TextBox();
                    txtSetting.Font             = controlFont;
                    txtSetting.Tag              = setting;
                    txtSetting.Width            = 300;
                    txtSetting.Location         = new Point(lblSetting.Right + controlXMargin, lblSetting.Location.Y + lblSetting.Height / 2 - txtSetting.Height / 2);
                    txtSetting.Text             = (string)setting.Value;
                    // Both focus and mouse click open the keyboard; the click handler covers a
                    // click on a box that already has focus, where Enter would not fire again.
                    txtSetting.Enter            += new EventHandler(textboxControl_Enter);
                    txtSetting.MouseClick       += new MouseEventHandler(textboxControl_MouseClick);

                    mainPanel.Controls.Add(txtSetting);
                }
                #endregion

                curlabelY += controlYMargin;
            }
            #endregion

            Trace.WriteLine(string.Format("height: {0}", mainPanel.ClientSize.Height));
            // A blank label below the last row; since mainPanel scrolls, it extends the scrollable
            // area past the final setting.
            Label lblFooter = new Label();
            lblFooter.Text = "   ";
            lblFooter.Location = new Point(curLabelX, curlabelY);
            lblFooter.Width = 200;
            lblFooter.TextAlign = ContentAlignment.MiddleLeft;
            mainPanel.Controls.Add(lblFooter);  
        }

        /// <summary>
        /// Handles MouseClick event of TEXTBOX control.
        /// </summary>
        /// <param name="sender">Raising object.</param>
        /// <param name="e">Optional event arguments.</param>
        void textboxControl_MouseClick(object sender, MouseEventArgs e)
        {
            Trace.WriteLine("textboxControl_MouseClick");
            // Reuses the focus handler so both paths open the keyboard the same way.
            textboxControl_Enter(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Handles enter event of TEXTBOX control.
        /// </summary>
        /// <param name="sender">Raising object.</param>
        /// <param name="e">Optional event arguments.</param>
        void textboxControl_Enter(object sender, EventArgs e)
        {
            Trace.WriteLine("textboxControl_Enter");
            TextBox settingTextBox = (TextBox)sender;
            UnitSettingModel setting = (UnitSettingModel)settingTextBox.Tag;

            keyboardForm.Title              = "Enter " + setting.Title;
            keyboardForm.Caption            = setting.Title;
            // The keyboard starts with the box's current text, and its OnComplete handler later
            // copies the input back to activeControl.
            keyboardForm.InputTextBox.Text  = settingTextBox.Text;

            // Set before the keyboard starts, so the completion handler knows which box to fill.
            activeControl = settingTextBox;

            keyboardForm.Start(setting.Format, false, false);

            // Brought to the front so it is drawn above mainPanel and the button panel.
            keyboardForm.BringToFront();
            keyboardForm.Visible = true;
        }

        /// <summary>
        /// Handles SelectedIndexChanged event of COMBOBOX control.
        /// </summary>
        /// <param name="sender">Raising object.</param>
        /// <param name="e">Optional event arguments.</param>
        void control_SelectedIndexChanged(object sender, EventArgs e)
        {
            ComboBox selectedCombobox = (ComboBox)sender;
            UnitSettingModel setting = (UnitSettingModel)selectedCombobox.Tag;

            // The selected option's value replaces the setting value straight away; saving to
            // storage happens only on OK.
            UnitSettingOptionModel option = (UnitSettingOptionModel)selectedCombobox.SelectedItem;
            setting.Value = option.Value;
        }

        /// <summary>
        /// Handles CheckedChanged event of CHECKBOX control.
        /// </summary>
        /// <param name="sender">Raising object.</param>
        /// <param name="e">Optional event arguments.</param>
        void checkbox_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox selectedCheckbox = (CheckBox)sender;
            UnitSettingModel setting = (UnitSettingModel)selectedCheckbox.Tag;

            setting.Value = selectedCheckbox.Checked;
            // The button text follows the state, matching the text set when the row was drawn.
            selectedCheckbox.Text = (selectedCheckbox.Checked ? "Enabled" : "Disabled");
        }

        /// <summary>
        /// Handles <see cref="Control.Resize"/> event. Ensures underlying components are
        /// also resized.
        /// </summary>
        /// <param name="sender">Raising object.</param>
        /// <param name="e">Optional event arguments.</param>
        private void ChangeSettings_Resize(object sender, EventArgs e)
        {
            // The handler is wired in InitializeComponent, which runs before the constructor
            // creates the keyboard, so a resize can arrive while it is still null.
            if (keyboardForm != null)
            {
                keyboardForm.ClientSize = this.ClientSize;
            }
        }

        #endregion Methods 
    }
}
