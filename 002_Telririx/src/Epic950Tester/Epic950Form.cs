/*
 * Drives a ticket printer through the POSPRINTERLib COM object, both from this form's buttons and
 * through the ITicketDispenser methods that other code calls. Open, or the Open Port button, must
 * run first, because every other path uses the posPrinter object they create. Each
 * ITicketDispenser method checks InvokeRequired and, when needed, re-invokes itself on the form's
 * thread through one of the private delegates, so the log box and checkboxes are only touched on
 * that thread. Printing sends each voucher field as its own command and then an execute command.
 * ReadStatus sends a status request and decodes the four-byte reply into a TicketDispenserStatus
 * and the checkboxes.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using POSPRINTERLib;
using Telririx.Unit.Shell.Interfaces;

namespace Epic950Tester
{
    /// <summary>
    /// Methods from ITicketDispenser return 1 on success and 0 on failure, except Open, which
    /// passes through the OpenPort result.
    /// </summary>
    public class Epic950Form : Form, ITicketDispenser
    {
        /// <summary>
        /// Null until Open or openPortButton_Click assigns it, and each of those calls replaces it
        /// with a new instance. Calling Print, ReadStatus, PortState or a test button before that
        /// throws NullReferenceException.
        /// </summary>
        private POSPrinter posPrinter;
        private const byte ESC = 0x1B; // Escape character
        private const byte GS = 0x1D;  // Group Separator character

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Designer-hosted ActiveX control, separate from posPrinter; none of the methods here send
        /// commands through it.
        /// </summary>
        private AxPOSPRINTERLib.AxPOSPrinter axPOSPrinter1;
        private System.Windows.Forms.Button testButton;
        private System.Windows.Forms.TextBox portTextBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox logTextBox;
        private System.Windows.Forms.Button executeTemplateButton;
        private System.Windows.Forms.Button openPortButton;
        private System.Windows.Forms.CheckBox ticketLowCheckBox;
        private System.Windows.Forms.CheckBox printerReadyCheckBox;
        private System.Windows.Forms.CheckBox secondaryTopOfFormCheckBox;
        private System.Windows.Forms.CheckBox headIsUpCheckBox;
        private System.Windows.Forms.CheckBox chassisIsOpenCheckBox;
        private System.Windows.Forms.CheckBox outOfTicketCheckBox;
        private System.Windows.Forms.CheckBox ticketInPrinterCheckBox;
        private System.Windows.Forms.CheckBox topOfFormCheckBox;
        private System.Windows.Forms.CheckBox ticketNotLoadedCheckBox;
        private System.Windows.Forms.CheckBox barcodeCompletedCheckBox;
        private System.Windows.Forms.CheckBox validationCompletedCheckBox;
        private System.Windows.Forms.CheckBox ticketInPathCheckBox;
        private System.Windows.Forms.CheckBox paperJamCheckBox;

// Hexadecimal command for status request
        private static readonly byte[] RequestPrinterStatusCommand = 
            Encoding.ASCII.GetBytes(new char[] { (char)GS, (char)122 });

        /// <summary>
        /// Used by ReadStatus, which accepts a reply only if it starts with these same two bytes,
        /// GS followed by 121.
        /// </summary>
        private static readonly byte[] RequestCombinedPrinterStatusCommand = 
    Encoding.ASCII.GetBytes(new char[] { (char)GS, (char)121 });
        
        // Hexadecimal command to reset printer to default state
        private static readonly byte[] ResetToDefaultsCommand = 
            Encoding.ASCII.GetBytes(new char[] { (char)ESC, (char)42 });

        /// <summary>
        /// These delegate types match the public methods' signatures so that Invoke can call the
        /// same method again on the UI thread.
        /// </summary>
        private delegate int OpenDelegate(string portName, string setup);
        private delegate long PortStateDelegate();
        private delegate int PrintDelegate(CashoutVoucher cashoutVoucher);
        private delegate int ReadStatusDelegate(TicketDispenserStatus ticketDispenserStatus);

        public Epic950Form()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each send here ignores the SendString result, so a closed or failed port is seen only
        /// through the log and printer behaviour.
        /// </summary>
        private void testButton_Click(object sender, EventArgs e)
        {
            // Hexadecimal command for status request
            byte[] statusHexArr = { 0x05, 0x15 };

            // Convert hex to string
            string hexStatus = Encoding.Default.GetString(statusHexArr);

            // Send status request
            posPrinter.SendString(hexStatus, 2); // 2 bytes sent

            // Read response (blocking read with timeout of 200ms)
            string status = posPrinter.ReadString(200);

            // Display the printer status on the log
            logTextBox.AppendText(status);

            // Send a simple ticket print command
            string ticketText = "This is a test ticket";
            // The length passed is the character count, which equals the byte count only while the
            // text stays single-byte.
            posPrinter.SendString(ticketText, ticketText.Length);

            // Command to print/eject ticket
            byte[] ejectTicketHexArr = { 12 };
            // Builds a one-character string from byte 12 so that it can go through SendString like
            // the other commands.
            string hexEjectTicket = Encoding.Default.GetString(ejectTicketHexArr);

            // Eject the ticket
            posPrinter.SendString(hexEjectTicket, hexEjectTicket.Length);
        }
                
        /// <summary>
        /// Each field goes out as GS, 'C', a field number, then the field's bytes; fields 1 to 8
        /// and 0x0A to 0x0D are used, in this order. A field that fails does not stop later sends;
        /// failures only clear the sent flag.
        /// </summary>
        private int PrintCashoutVoucher(CashoutVoucher cashoutVoucher)
        {
            // Convert strings to byte arrays
            UTF8Encoding encoding = new UTF8Encoding();

            // Three header bytes plus up to 100 data bytes; a longer field makes GetBytes throw
            // ArgumentException. The buffer is reused, so leftover bytes from a longer earlier
            // field stay in it but are not sent, because only length + 3 bytes go out.
            byte[] sendBuffer = new byte[103];

            sendBuffer[0] = GS;
            sendBuffer[1] = 0x43; // C
            sendBuffer[2] = 0x01;
            // The count sent is the character count plus three, which matches the encoded length
            // only when every character encodes to one UTF-8 byte, as ASCII does.
            encoding.GetBytes(cashoutVoucher.ValidationNumber, 0, cashoutVoucher.ValidationNumber.Length, sendBuffer, 3);

            // Send the validation number using UTF-8 encoding
            int result = posPrinter.SendDataArr(sendBuffer, cashoutVoucher.ValidationNumber.Length + 3);
            // Seeds the success flag from the first send; every later send ANDs into it.
            bool sent = result == 1;
            logTextBox.Text += String.Format("Send Validation Number Result: {0}", result) + Environment.NewLine;

            // Only the field number byte changes between sends; bytes 0 and 1 keep GS and 'C'.
            sendBuffer[2] = 0x02;
            encoding.GetBytes(cashoutVoucher.EstablishmentName, 0, cashoutVoucher.EstablishmentName.Length, sendBuffer, 3);
            result = posPrinter.SendDataArr(sendBuffer, cashoutVoucher.EstablishmentName.Length + 3);
            sent &= result == 1;
            logTextBox.Text += String.Format("Send Establishment Name Result: {0}", result) + Environment.NewLine;

            sendBuffer[2] = 0x03;
            encoding.GetBytes(cashoutVoucher.StreetAddress, 0, cashoutVoucher.StreetAddress.Length, sendBuffer, 3);
            result = posPrinter.SendDataArr(sendBuffer, cashoutVoucher.StreetAddress.Length + 3);
            sent &= result == 1;
            logTextBox.Text += String.Format("Send Street Address Result: {0}", result) + Environment.NewLine;

            sendBuffer[2] = 0x04;
            encoding.GetBytes(cashoutVoucher.City, 0, cashoutVoucher.City.Length, sendBuffer, 3);
            result = posPrinter.SendDataArr(sendBuffer, cashoutVoucher.City.Length + 3);
            sent &= result == 1;
            logTextBox.Text += String.Format("Send City Result: {0}", result) + Environment.NewLine;

            sendBuffer[2] = 0x05;
            encoding.GetBytes(cashoutVoucher.Date, 0, cashoutVoucher.Date.Length, sendBuffer, 3);
            result = posPrinter.SendDataArr(sendBuffer, cashoutVoucher.Date.Length + 3);
            sent &= result == 1;
            logTextBox.Text += String.Format("Send Date Result: {0}", result) + Environment.NewLine;

            sendBuffer[2] = 0x06;
            encoding.GetBytes(cashoutVoucher.Time, 0, cashoutVoucher.Time.Length, sendBuffer, 3);
            result = posPrinter.SendDataArr(sendBuffer, cashoutVoucher.Time.Length + 3);
            sent &= result == 1;
            logTextBox.Text += String.Format("Send Time Result: {0}", result) + Environment.NewLine;

            sendBuffer[2] = 0x07;
            encoding.GetBytes(cashoutVoucher.VoucherNumber, 0, cashoutVoucher.VoucherNumber.Length, sendBuffer, 3);
            result = posPrinter.SendDataArr(sendBuffer, cashoutVoucher.VoucherNumber.Length + 3);
            sent &= result == 1;
            logTextBox.Text += String.Format("Send Voucher Number Result: {0}", result) + Environment.NewLine;

            sendBuffer[2] = 0x08;
            encoding.GetBytes(cashoutVoucher.AlphabeticAmount, 0, cashoutVoucher.AlphabeticAmount.Length, sendBuffer, 3);
            result = posPrinter.SendDataArr(sendBuffer, cashoutVoucher.AlphabeticAmount.Length + 3);
            sent &= result == 1;
            logTextBox.Text += String.Format("Send Alphabetic Amount Result: {0}", result) + Environment.NewLine;

            sendBuffer[2] = 0x0A;
            encoding.GetBytes(cashoutVoucher.NumericAmount, 0, cashoutVoucher.NumericAmount.Length, sendBuffer, 3);
            // Overwrites the first character of the amount, so the sample "X0.00\r" goes out as
            // 0xA3 followed by "0.00\r"; the amount must therefore start with one placeholder
            // character.
            sendBuffer[3] = 0xA3; // £
            result = posPrinter.SendDataArr(sendBuffer, cashoutVoucher.NumericAmount.Length + 3);
            sent &= result == 1;
            logTextBox.Text += String.Format("Send Numeric Amount Result: {0}", result) + Environment.NewLine;

            sendBuffer[2] = 0x0B;
            encoding.GetBytes(cashoutVoucher.Expiration, 0, cashoutVoucher.Expiration.Length, sendBuffer, 3);
            result = posPrinter.SendDataArr(sendBuffer, cashoutVoucher.Expiration.Length + 3);
            sent &= result == 1;
            logTextBox.Text += String.Format("Send Expiration Result: {0}", result) + Environment.NewLine;

            sendBuffer[2] = 0x0C;
            encoding.GetBytes(cashoutVoucher.MachineNumber, 0, cashoutVoucher.MachineNumber.Length, sendBuffer, 3);
            result = posPrinter.SendDataArr(sendBuffer, cashoutVoucher.MachineNumber.Length + 3);
            sent &= result == 1;
            logTextBox.Text += String.Format("Send Machine Number Result: {0}", result) + Environment.NewLine;

            sendBuffer[2] = 0x0D;
            encoding.GetBytes(cashoutVoucher.BarcodeNumber, 0, cashoutVoucher.BarcodeNumber.Length, sendBuffer, 3);
            result = posPrinter.SendDataArr(sendBuffer, cashoutVoucher.BarcodeNumber.Length + 3);
            sent &= result == 1;
            logTextBox.Text += String.Format("Send First Barcode Number Result: {0}", result) + Environment.NewLine;

            // Hexadecimal command for execute template
            byte[] hexArr2 = { GS, 0x4F, 0x4E };

            // Convert hex to string
            string hexStr2 = Encoding.Default.GetString(hexArr2);

            // Execute runs after all fields, so it uses the values just sent; its result also
            // feeds the return value.
            result = posPrinter.SendString(hexStr2, hexStr2.Length);
            sent &= result == 1;
            logTextBox.Text += String.Format("ExecuteTemplate Result: {0}", result) + Environment.NewLine;

            // Read response (timeout of 200ms)
            string status = posPrinter.ReadString(200);

            // The reply, if any, is only logged and does not affect the return value.
            logTextBox.AppendText(status);

            // Returns 1 only when the printer took every field and the execute command.
            return sent ? 1 : 0;
        }

        /// <summary>
        /// Every sample value ends with a carriage return, which is encoded and sent as part of the
        /// field bytes.
        /// </summary>
        private void executeTemplateButton_Click(object sender, EventArgs e)
        {
            CashoutVoucher cashoutVoucher = new CashoutVoucher
            {
                ValidationNumber = "12-3456-7890-1234-5678\r",
                EstablishmentName = "Sample Tavern\r",
                StreetAddress = "1 Example Street\r",
                City = "Sampletown\r",
                Date = "11/20/2023\r",
                Time = "09:30:00\r",
                VoucherNumber = "VOUCHER # 00001\r",
                AlphabeticAmount = "ZERO POUNDS AND NO PENCE\r",
                NumericAmount = "X0.00\r",
                Expiration = "30 days\r",
                MachineNumber = "MACHINE # 14850\r",
                BarcodeNumber = "123456789012345678\r"
            };
            // The return value is ignored here; per-field results are visible in the log box.
            PrintCashoutVoucher(cashoutVoucher);
        }

        /// <summary>
        /// Opens with an empty setup string, whereas Open passes its caller's setup through. The
        /// buttons are enabled whatever OpenPort returns.
        /// </summary>
        private void openPortButton_Click(object sender, EventArgs e)
        {
            posPrinter = new POSPrinterClass();
            int result = posPrinter.OpenPort(portTextBox.Text, "");
            logTextBox.Text += String.Format("OpenPort Result: {0}", result) + Environment.NewLine;
            testButton.Enabled = true;
            executeTemplateButton.Enabled = true;
        }

        /// <summary>
        /// The boxed int that Invoke returns from the UI-thread call is unboxed and returned as-is.
        /// </summary>
        public int Open(string portName, string setup)
        {
            if (InvokeRequired)
                return (int)Invoke(new OpenDelegate(Open), new object[] { portName, setup });

            posPrinter = new POSPrinterClass();
            int result = posPrinter.OpenPort(portName, setup);
            logTextBox.Text += string.Format("OpenPort Result: {0}", result) + Environment.NewLine;
            testButton.Enabled = true;
            executeTemplateButton.Enabled = true;
            return result;
        }

        /// <summary>
        /// Logs the port state that the library reports but returns 1 whatever that value is.
        /// </summary>
        public long PortState()
        {
            if (InvokeRequired)
                return (long)Invoke(new PortStateDelegate(PortState), new object[] { });

            int portState = posPrinter.PortState();
            logTextBox.Text += string.Format("PortState Result: {0}", portState) + Environment.NewLine;
            return 1;
        }

        /// <summary>
        /// Logs before printing, so the log shows an attempt even when the print fails.
        /// </summary>
        public int Print(CashoutVoucher cashoutVoucher)
        {
            if (InvokeRequired)
                return (int)Invoke(new PrintDelegate(Print), new object[] { cashoutVoucher });

            logTextBox.Text += "Printing: template" + Environment.NewLine;            
            return PrintCashoutVoucher(cashoutVoucher);
        }

        /// <summary>
        /// Fills the caller's status object in place; on a send failure or a bad reply it returns 0
        /// and leaves the object and checkboxes unchanged.
        /// </summary>
        public int ReadStatus(TicketDispenserStatus ticketDispenserStatus)
        {
            if (InvokeRequired)
                return (int)Invoke(new ReadStatusDelegate(ReadStatus), new object[] { ticketDispenserStatus });

            // Send status request command
            string statusCommand = Encoding.Default.GetString(RequestCombinedPrinterStatusCommand);
            // A send result other than 1 aborts before any read.
            int result = posPrinter.SendString(statusCommand, statusCommand.Length);
            if (result != 1)
                return 0; // Indicate error in sending command

            // Read status response
            string statusResponse = posPrinter.ReadString(200); // 200 ms timeout   
            // An empty first read gets one more try after a 100 ms pause; if that read is also
            // empty, the length check below rejects it and the method returns 0.
            if (statusResponse.Length == 0)
            {
                // Longer timeout if WNT printer is slow
                System.Threading.Thread.Sleep(100);
                statusResponse = posPrinter.ReadString(200); // 200 ms timeout
            }

            // Convert response string to byte array, one byte a character
            byte[] statusBytes = Encoding.GetEncoding(28591).GetBytes(statusResponse);

            // Check if the response is valid (expected 4-byte response)
            if (statusBytes.Length != 4 || statusBytes[0] != GS || statusBytes[1] != 121)
            {
                // Replies of any other length or header are rejected, for example a truncated
                // two-byte reply.
                System.Diagnostics.Trace.WriteLine("Epic950: Invalid return data");
                return 0; // Indicate invalid response
            }
            // Parse the status bytes
            byte statusByte = statusBytes[2];
            // Example: reply bytes 1D 79 09 21 give status 0x09, so ready and head up are set, and
            // hardware 0x21, so ticket low and validation completed are set.
            byte hardwareStatusByte = statusBytes[3];

            ticketDispenserStatus.IsPrinterReady = (statusByte & 0x01) != 0;   // Bit 0
            ticketDispenserStatus.IsHeadUp = (statusByte & 0x08) != 0;         // Bit 3
            ticketDispenserStatus.IsChassisOpen = (statusByte & 0x10) != 0;    // Bit 4
            ticketDispenserStatus.IsOutOfTicket = (statusByte & 0x20) != 0;    // Bit 5
            ticketDispenserStatus.IsTicketLow = (hardwareStatusByte & 0x01) != 0; // Bit 0
            ticketDispenserStatus.IsTicketInPrinter = (hardwareStatusByte & 0x02) != 0; // Bit 1
            ticketDispenserStatus.IsTopOfForm = (hardwareStatusByte & 0x04) != 0; // Bit 2
            // Reads the same bit 2 as IsTopOfForm, inverted, so IsTicketLoaded is always the
            // opposite of IsTopOfForm.
            ticketDispenserStatus.IsTicketLoaded = (hardwareStatusByte & 0x04) == 0; // Bit 2
            ticketDispenserStatus.IsBarcodeCompleted = (hardwareStatusByte & 0x10) != 0; // Bit 4
            ticketDispenserStatus.IsValidationCompleted = (hardwareStatusByte & 0x20) != 0; // Bit 5
            ticketDispenserStatus.IsTicketInPath = (hardwareStatusByte & 0x40) != 0; // Bit 6
            ticketDispenserStatus.IsPaperJammed = (hardwareStatusByte & 0x80) != 0; // Bit 7

            // Update Forms checkboxes with printer status
            printerReadyCheckBox.Checked = ticketDispenserStatus.IsPrinterReady;
            // Bit 1 of the status byte goes only to this checkbox; TicketDispenserStatus has no
            // field for it here.
            secondaryTopOfFormCheckBox.Checked = (statusByte & 0x02) != 0; // Secondary Top of Form
            headIsUpCheckBox.Checked = ticketDispenserStatus.IsHeadUp;
            chassisIsOpenCheckBox.Checked = ticketDispenserStatus.IsChassisOpen;
            outOfTicketCheckBox.Checked = ticketDispenserStatus.IsOutOfTicket;
            ticketLowCheckBox.Checked = ticketDispenserStatus.IsTicketLow;
            ticketInPrinterCheckBox.Checked = ticketDispenserStatus.IsTicketInPrinter;
            topOfFormCheckBox.Checked = ticketDispenserStatus.IsTopOfForm;
            // Shows the negation of IsTicketLoaded, so this box is checked exactly when bit 2 is
            // set, like the top-of-form box.
            ticketNotLoadedCheckBox.Checked = !ticketDispenserStatus.IsTicketLoaded;
            barcodeCompletedCheckBox.Checked = ticketDispenserStatus.IsBarcodeCompleted;
            validationCompletedCheckBox.Checked = ticketDispenserStatus.IsValidationCompleted;
            ticketInPathCheckBox.Checked = ticketDispenserStatus.IsTicketInPath;
            paperJamCheckBox.Checked = ticketDispenserStatus.IsPaperJammed;

            return 1;
        }

        /// <summary>
        /// Disposes designer components only; posPrinter is not a member of components.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Epic950Form));
            this.testButton = new System.Windows.Forms.Button();
            this.portTextBox = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.logTextBox = new System.Windows.Forms.TextBox();
            this.axPOSPrinter1 = new AxPOSPRINTERLib.AxPOSPrinter();
            this.executeTemplateButton = new System.Windows.Forms.Button();
            this.openPortButton = new System.Windows.Forms.Button();
            this.ticketLowCheckBox = new System.Windows.Forms.CheckBox();
            this.printerReadyCheckBox = new System.Windows.Forms.CheckBox();
            this.secondaryTopOfFormCheckBox = new System.Windows.Forms.CheckBox();
            this.headIsUpCheckBox = new System.Windows.Forms.CheckBox();
            this.chassisIsOpenCheckBox = new System.Windows.Forms.CheckBox();
            this.outOfTicketCheckBox = new System.Windows.Forms.CheckBox();
            this.ticketInPrinterCheckBox = new System.Windows.Forms.CheckBox();
            this.topOfFormCheckBox = new System.Windows.Forms.CheckBox();
            this.ticketNotLoadedCheckBox = new System.Windows.Forms.CheckBox();
            this.barcodeCompletedCheckBox = new System.Windows.Forms.CheckBox();
            this.validationCompletedCheckBox = new System.Windows.Forms.CheckBox();
            this.ticketInPathCheckBox = new System.Windows.Forms.CheckBox();
            this.paperJamCheckBox = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.axPOSPrinter1)).BeginInit();
            this.SuspendLayout();
            // 
            // testButton
            // 
            this.testButton.Enabled = false;
            this.testButton.Location = new System.Drawing.Point(135, 159);
            this.testButton.Name = "testButton";
            this.testButton.Size = new System.Drawing.Size(75, 23);
            this.testButton.TabIndex = 1;
            this.testButton.Text = "Test";
            this.testButton.UseVisualStyleBackColor = true;
            this.testButton.Click += new System.EventHandler(testButton_Click);
            // 
            // portTextBox
            // 
            this.portTextBox.Location = new System.Drawing.Point(135, 111);
            this.portTextBox.Name = "portTextBox";
            this.portTextBox.Size = new System.Drawing.Size(621, 20);
            this.portTextBox.TabIndex = 2;
            this.portTextBox.Text = "USBPRINT\\UNKNOWNPRINTER\\7&36F5E260&0&USB001";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(39, 114);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(26, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "Port";
            // 
            // logTextBox
            // 
            this.logTextBox.Location = new System.Drawing.Point(28, 305);
            this.logTextBox.Multiline = true;
            this.logTextBox.Name = "logTextBox";
            this.logTextBox.Size = new System.Drawing.Size(456, 94);
            this.logTextBox.TabIndex = 4;
            // 
            // axPOSPrinter1
            // 
            this.axPOSPrinter1.Enabled = true;
            this.axPOSPrinter1.Location = new System.Drawing.Point(87, 38);
            this.axPOSPrinter1.Name = "axPOSPrinter1";
            this.axPOSPrinter1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axPOSPrinter1.OcxState")));
            this.axPOSPrinter1.Size = new System.Drawing.Size(48, 48);
            this.axPOSPrinter1.TabIndex = 0;
            // 
            // executeTemplateButton
            // 
            this.executeTemplateButton.Enabled = false;
            this.executeTemplateButton.Location = new System.Drawing.Point(216, 159);
            this.executeTemplateButton.Name = "executeTemplateButton";
            this.executeTemplateButton.Size = new System.Drawing.Size(137, 23);
            this.executeTemplateButton.TabIndex = 5;
            this.executeTemplateButton.Text = "Execute Template";
            this.executeTemplateButton.UseVisualStyleBackColor = true;
            this.executeTemplateButton.Click += new System.EventHandler(this.executeTemplateButton_Click);
            // 
            // openPortButton
            // 
            this.openPortButton.Location = new System.Drawing.Point(28, 159);
            this.openPortButton.Name = "openPortButton";
            this.openPortButton.Size = new System.Drawing.Size(75, 23);
            this.openPortButton.TabIndex = 6;
            this.openPortButton.Text = "Open Port";
            this.openPortButton.UseVisualStyleBackColor = true;
            this.openPortButton.Click += new System.EventHandler(this.openPortButton_Click);
            // 
            // ticketLowCheckBox
            // 
            this.ticketLowCheckBox.AutoSize = true;
            this.ticketLowCheckBox.Enabled = false;
            this.ticketLowCheckBox.Location = new System.Drawing.Point(663, 165);
            this.ticketLowCheckBox.Name = "ticketLowCheckBox";
            this.ticketLowCheckBox.Size = new System.Drawing.Size(79, 17);
            this.ticketLowCheckBox.TabIndex = 7;
            this.ticketLowCheckBox.Text = "Ticket Low";
            this.ticketLowCheckBox.UseVisualStyleBackColor = true;
            // 
            // printerReadyCheckBox
            // 
            this.printerReadyCheckBox.AutoSize = true;
            this.printerReadyCheckBox.Enabled = false;
            this.printerReadyCheckBox.Location = new System.Drawing.Point(519, 165);
            this.printerReadyCheckBox.Name = "printerReadyCheckBox";
            this.printerReadyCheckBox.Size = new System.Drawing.Size(90, 17);
            this.printerReadyCheckBox.TabIndex = 8;
            this.printerReadyCheckBox.Text = "Printer Ready";
            this.printerReadyCheckBox.UseVisualStyleBackColor = true;
            // 
            // secondaryTopOfFormCheckBox
            // 
            this.secondaryTopOfFormCheckBox.AutoSize = true;
            this.secondaryTopOfFormCheckBox.Enabled = false;
            this.secondaryTopOfFormCheckBox.Location = new System.Drawing.Point(519, 188);
            this.secondaryTopOfFormCheckBox.Name = "secondaryTopOfFormCheckBox";
            this.secondaryTopOfFormCheckBox.Size = new System.Drawing.Size(83, 17);
            this.secondaryTopOfFormCheckBox.TabIndex = 9;
            this.secondaryTopOfFormCheckBox.Text = "Top of Form";
            this.secondaryTopOfFormCheckBox.UseVisualStyleBackColor = true;
            // 
            // headIsUpCheckBox
            // 
            this.headIsUpCheckBox.AutoSize = true;
            this.headIsUpCheckBox.Enabled = false;
            this.headIsUpCheckBox.Location = new System.Drawing.Point(519, 211);
            this.headIsUpCheckBox.Name = "headIsUpCheckBox";
            this.headIsUpCheckBox.Size = new System.Drawing.Size(79, 17);
            this.headIsUpCheckBox.TabIndex = 10;
            this.headIsUpCheckBox.Text = "Head is Up";
            this.headIsUpCheckBox.UseVisualStyleBackColor = true;
            // 
            // chassisIsOpenCheckBox
            // 
            this.chassisIsOpenCheckBox.AutoSize = true;
            this.chassisIsOpenCheckBox.Enabled = false;
            this.chassisIsOpenCheckBox.Location = new System.Drawing.Point(519, 234);
            this.chassisIsOpenCheckBox.Name = "chassisIsOpenCheckBox";
            this.chassisIsOpenCheckBox.Size = new System.Drawing.Size(102, 17);
            this.chassisIsOpenCheckBox.TabIndex = 11;
            this.chassisIsOpenCheckBox.Text = "Chassis Is Open";
            this.chassisIsOpenCheckBox.UseVisualStyleBackColor = true;
            // 
            // outOfTicketCheckBox
            // 
            this.outOfTicketCheckBox.AutoSize = true;
            this.outOfTicketCheckBox.Enabled = false;
            this.outOfTicketCheckBox.Location = new System.Drawing.Point(519, 257);
            this.outOfTicketCheckBox.Name = "outOfTicketCheckBox";
            this.outOfTicketCheckBox.Size = new System.Drawing.Size(88, 17);
            this.outOfTicketCheckBox.TabIndex = 12;
            this.outOfTicketCheckBox.Text = "Out of Ticket";
            this.outOfTicketCheckBox.UseVisualStyleBackColor = true;
            // 
            // ticketInPrinterCheckBox
            // 
            this.ticketInPrinterCheckBox.AutoSize = true;
            this.ticketInPrinterCheckBox.Enabled = false;
            this.ticketInPrinterCheckBox.Location = new System.Drawing.Point(663, 188);
            this.ticketInPrinterCheckBox.Name = "ticketInPrinterCheckBox";
            this.ticketInPrinterCheckBox.Size = new System.Drawing.Size(100, 17);
            this.ticketInPrinterCheckBox.TabIndex = 13;
            this.ticketInPrinterCheckBox.Text = "Ticket in Printer";
            this.ticketInPrinterCheckBox.UseVisualStyleBackColor = true;
            // 
            // topOfFormCheckBox
            // 
            this.topOfFormCheckBox.AutoSize = true;
            this.topOfFormCheckBox.Enabled = false;
            this.topOfFormCheckBox.Location = new System.Drawing.Point(663, 211);
            this.topOfFormCheckBox.Name = "topOfFormCheckBox";
            this.topOfFormCheckBox.Size = new System.Drawing.Size(83, 17);
            this.topOfFormCheckBox.TabIndex = 14;
            this.topOfFormCheckBox.Text = "Top of Form";
            this.topOfFormCheckBox.UseVisualStyleBackColor = true;
            // 
            // ticketNotLoadedCheckBox
            // 
            this.ticketNotLoadedCheckBox.AutoSize = true;
            this.ticketNotLoadedCheckBox.Enabled = false;
            this.ticketNotLoadedCheckBox.Location = new System.Drawing.Point(663, 234);
            this.ticketNotLoadedCheckBox.Name = "ticketNotLoadedCheckBox";
            this.ticketNotLoadedCheckBox.Size = new System.Drawing.Size(113, 17);
            this.ticketNotLoadedCheckBox.TabIndex = 15;
            this.ticketNotLoadedCheckBox.Text = "Ticket not Loaded";
            this.ticketNotLoadedCheckBox.UseVisualStyleBackColor = true;
            // 
            // barcodeCompletedCheckBox
            // 
            this.barcodeCompletedCheckBox.AutoSize = true;
            this.barcodeCompletedCheckBox.Enabled = false;
            this.barcodeCompletedCheckBox.Location = new System.Drawing.Point(663, 257);
            this.barcodeCompletedCheckBox.Name = "barcodeCompletedCheckBox";
            this.barcodeCompletedCheckBox.Size = new System.Drawing.Size(119, 17);
            this.barcodeCompletedCheckBox.TabIndex = 16;
            this.barcodeCompletedCheckBox.Text = "Barcode Completed";
            this.barcodeCompletedCheckBox.UseVisualStyleBackColor = true;
            // 
            // validationCompletedCheckBox
            // 
            this.validationCompletedCheckBox.AutoSize = true;
            this.validationCompletedCheckBox.Enabled = false;
            this.validationCompletedCheckBox.Location = new System.Drawing.Point(663, 280);
            this.validationCompletedCheckBox.Name = "validationCompletedCheckBox";
            this.validationCompletedCheckBox.Size = new System.Drawing.Size(125, 17);
            this.validationCompletedCheckBox.TabIndex = 17;
            this.validationCompletedCheckBox.Text = "Validation Completed";
            this.validationCompletedCheckBox.UseVisualStyleBackColor = true;
            // 
            // ticketInPathCheckBox
            // 
            this.ticketInPathCheckBox.AutoSize = true;
            this.ticketInPathCheckBox.Enabled = false;
            this.ticketInPathCheckBox.Location = new System.Drawing.Point(663, 303);
            this.ticketInPathCheckBox.Name = "ticketInPathCheckBox";
            this.ticketInPathCheckBox.Size = new System.Drawing.Size(93, 17);
            this.ticketInPathCheckBox.TabIndex = 18;
            this.ticketInPathCheckBox.Text = "Ticket In Path";
            this.ticketInPathCheckBox.UseVisualStyleBackColor = true;
            // 
            // paperJamCheckBox
            // 
            this.paperJamCheckBox.AutoSize = true;
            this.paperJamCheckBox.Enabled = false;
            this.paperJamCheckBox.Location = new System.Drawing.Point(663, 326);
            this.paperJamCheckBox.Name = "paperJamCheckBox";
            this.paperJamCheckBox.Size = new System.Drawing.Size(76, 17);
            this.paperJamCheckBox.TabIndex = 19;
            this.paperJamCheckBox.Text = "Paper Jam";
            this.paperJamCheckBox.UseVisualStyleBackColor = true;
            // 
            // Epic950Form
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.paperJamCheckBox);
            this.Controls.Add(this.ticketInPathCheckBox);
            this.Controls.Add(this.validationCompletedCheckBox);
            this.Controls.Add(this.barcodeCompletedCheckBox);
            this.Controls.Add(this.ticketNotLoadedCheckBox);
            this.Controls.Add(this.topOfFormCheckBox);
            this.Controls.Add(this.ticketInPrinterCheckBox);
            this.Controls.Add(this.outOfTicketCheckBox);
            this.Controls.Add(this.chassisIsOpenCheckBox);
            this.Controls.Add(this.headIsUpCheckBox);
            this.Controls.Add(this.secondaryTopOfFormCheckBox);
            this.Controls.Add(this.printerReadyCheckBox);
            this.Controls.Add(this.ticketLowCheckBox);
            this.Controls.Add(this.openPortButton);
            this.Controls.Add(this.executeTemplateButton);
            this.Controls.Add(this.logTextBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.portTextBox);
            this.Controls.Add(this.testButton);
            this.Controls.Add(this.axPOSPrinter1);
            this.Name = "Epic950Form";
            this.Text = "Epic 950 Printer";
            ((System.ComponentModel.ISupportInitialize)(this.axPOSPrinter1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        
        
    }
}
