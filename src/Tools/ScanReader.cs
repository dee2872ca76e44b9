/*
 * Collects keystrokes from a barcode scanner that acts as a keyboard, and writes the decoded code
 * into a ComboBox or TextBox. A scan starts with LeftShift and ends with the sequence Return,
 * LeftCtrl, J. The public flags tell callers whether a scan is in progress (scanInTime) or has
 * just finished (bareCodeScanEnd). scanBy ties the scan to the control or window that received its
 * first key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Input;
using System.Windows.Controls;
using System.Windows;

namespace Mediatheque.Tools
{
    class ScanReader
    {
        public bool scanInTime = false;
        /// <summary>
        /// Holds the sender of the scan in progress, so keys from any other sender are ignored
        /// until the scan ends.
        /// </summary>
        public object scanBy = null;
        private List<Key> keysEnter = new List<Key>();
        public bool bareCodeScanEnd = false;


        /// <summary>
        /// Analyseur de code barre lus par un appreil externe (pistolet capteur lazer USB)
        /// </summary>
        /// <param name="sender">fenetre a laquelle est assigner le code barre lu</param>
        /// <param name="box">Textbox ou est assigner le code barre lu</param>
        /// <param name="e">Instance des touches de claviers réaliser</param>
        public void analyzerBarCode(object sender, Control box, Key e)
        {
            var Combo = box as ComboBox;
            var Textbox = box as TextBox;
            if (scanBy == null || scanBy == sender)
            {
                // Buffering starts only on LeftShift. Once the buffer holds keys, every key from
                // the same sender is added.
                if (e == Key.LeftShift || keysEnter.Count > 0)
                {
                    bareCodeScanEnd = false;
                    scanInTime = true;
                    keysEnter.Add(e);
                    scanBy = sender;

                    // Condition de scan réussi
                    if (keysEnter.Count > 3 && keysEnter[keysEnter.Count-1] == Key.J && keysEnter[keysEnter.Count - 2] == Key.LeftCtrl && keysEnter[keysEnter.Count-3] == Key.Return)
                    {
                        // Verification de la value enregistré dans le comboBox    
                        string ScanValue = "";
                        KeyConverter keyCon = new KeyConverter();
                        // Example: the keys LeftShift, D1, D2, Return, LeftCtrl, J make a buffer
                        // of 6. Removing the last 3 leaves LeftShift, D1, D2. The loop skips the
                        // shift, so the value is built from the names of the two digit keys.
                        keysEnter.RemoveRange(keysEnter.Count - 3, 3);
                        foreach (Key k in keysEnter)
                        { if(k != Key.LeftShift){ ScanValue += keyCon.ConvertToString(k); } }

                        // The text is overwritten here only when the existing text is longer than
                        // the scanned value.
                        if (Combo != null && Combo.Text.Count() > ScanValue.Count())
                        { Combo.Text = ScanValue; }
                        else if (Textbox != null && Textbox.Text.Count() > ScanValue.Count())
                        { Textbox.Text = ScanValue; }
                        

                        // When the keys went to another control or to a window, the scanned text
                        // goes into the target box. A different ComboBox or TextBox that received
                        // them is cleared.
                        if (sender is ComboBox && Combo != null && sender != Combo)
                        { ((ComboBox)sender).Text = ""; Combo.Text = ScanValue; }
                        else if (sender is TextBox && Textbox != null && sender != Textbox)
                        { ((TextBox)sender).Text = ""; Textbox.Text = ScanValue; }
                        else if (sender is TextBox && Combo != null) { ((TextBox)sender).Text = ""; Combo.Text = ScanValue; }
                        else if (sender is Window && Combo != null) { Combo.Text = ScanValue; }
                        else if (sender is Window && Textbox != null) { Textbox.Text = ScanValue; }

                        // Resetting the state lets the next LeftShift start a new scan from any
                        // sender.
                        scanInTime = false;
                        keysEnter.Clear();
                        scanBy = null;
                        bareCodeScanEnd = true;                       
                        return;
                    }
                    return;
                }
            }
            // A key other than LeftShift, arriving with an empty buffer, drops any claim on the
            // scan.
            if (e != Key.LeftShift && keysEnter.Count() <= 0) { scanInTime = false; keysEnter.Clear(); scanBy = null; }        
        }
    }
}
