/*
 * Runs EMVLumo.MakeTransaction with the transaction dialog on and drives that Windows Forms dialog
 * from the test. MakeTransaction blocks, so each test runs it inside Task.Run. Meanwhile Find
 * locates the dialog among Application.OpenForms by the amount in its lblAmount label. Controls
 * are read and changed only through Invoke on their own UI thread, and buttons are pressed by
 * calling the protected OnMouseDown through reflection. The tests cover the dialog closing by
 * itself after approval, a typed refund reference, the PIN bypass and hot card questions, manual
 * card entry, and closing the dialog after a reader mode change.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using fi.zenleren.EMVLumoEvents;
using Xunit;

namespace LumoTests
{
    /// <summary>EMVLumo's MakeTransaction in dialog mode (the default), under Xvfb.</summary>
    public class DialogTests : LumoOverStandIn
    {
        public DialogTests() : base(true) { }

        /// <summary>
        /// The control of that name, once it is visible, on the open transaction dialog that shows
        /// the amount (other tests may have dialogs open at the same time).
        /// </summary>
        static Control Find(string amount, string name)
        {
            // At most 200 passes 100 ms apart, about 20 seconds; the Sleep sits in the loop's
            // increment, so it runs only after a pass that found nothing.
            for (int i = 0; i < 200; i++, Thread.Sleep(100))
                try
                {
                    for (int k = 0; k < Application.OpenForms.Count; k++)
                    {
                        Form f = Application.OpenForms[k];
                        // Both searches run on every open form, but a[0] is read only after the
                        // name matches and c[0] only after the amount matches too.
                        Control[] a = f.Controls.Find("lblAmount", true), c = f.Controls.Find(name, true);
                        // The dialog shows the amount with a decimal point, so Amount 1234 is
                        // found as "12.34", unlike the receipt's "12,34 EUR".
                        if (f.Name == "TransactionDialog" && Text(a[0]) == amount && (bool)f.Invoke((Func<bool>)(() => c[0].Visible))) return c[0];
                    }
                }
                catch (Exception) { }   // a form closing meanwhile
            throw new TimeoutException(name + " not shown");
        }

        /// <summary>
        /// Reads Text on the thread that owns the control.
        /// </summary>
        static string Text(Control c) { return (string)c.Invoke((Func<string>)(() => c.Text)); }

        [Fact]
        public async Task DialogShowsTheAmountAndClosesByItself()
        {
            m_Lumo.Amount = 1234;
            Task<bool> made = Task.Run(() => m_Lumo.MakeTransaction(EMVLumo.TransactionTypes.PURCHASE));
            Control status = Find("12.34", "statusLabel");
            Form dialog = status.FindForm();
            var shown = new System.Collections.Generic.List<string>();
            // The current text is recorded and the TextChanged handler attached in one Invoke, so
            // no change can fall between the two steps.
            status.Invoke((Action)(() => { shown.Add(status.Text); status.TextChanged += (s, e) => { lock (shown) shown.Add(status.Text); }; }));
            // WhenAny returns the task that finished first; Assert.Same fails if the 40-second
            // delay won.
            Assert.Same(made, await Task.WhenAny(made, Task.Delay(40000)));
            Assert.True(made.Result);
            lock (shown) Assert.Contains("Tapahtuma hyväksytty", shown);
            Assert.Contains("12,34 EUR", m_Lumo.ReceiptCustomer);
            // After the approved purchase the dialog is already disposed, though the test never
            // closed it.
            Assert.True(dialog.IsDisposed);
        }

        static void Press(Control b)
        {
            // OnMouseDown is protected, so it is invoked by reflection with a single left click at
            // (5, 5), on the button's own thread.
            b.Invoke((Action)(() => typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(b, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) })));
        }

        /// <summary>Makes a purchase in which the terminal puts the question, and presses the button.</summary>
        async Task<bool> MakeAndPress(TerminalStandIn.Question question, string button)
        {
            m_StandIn.Ask(question);
            m_Lumo.Amount = 567;
            Task<bool> made = Task.Run(() => m_Lumo.MakeTransaction(EMVLumo.TransactionTypes.PURCHASE));
            Press(Find("5.67", button));
            Assert.Same(made, await Task.WhenAny(made, Task.Delay(40000)));
            return made.Result;
        }

        [Fact]
        public async Task RefundWithoutArchiveIdTakesTheTypedReference()
        {
            m_Lumo.Amount = 890;
            m_Lumo.ArchiveID = "";
            Task<bool> made = Task.Run(() => m_Lumo.MakeTransaction(EMVLumo.TransactionTypes.REFUND));
            Control box = Find("8.90", "codeBox");
            // The empty box is on the screen (white there), not only marked visible.
            Point p = (Point)box.Invoke((Func<Point>)(() => box.PointToScreen(new Point(box.Width / 2, box.Height / 2))));
            using (Bitmap shot = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(shot))
            {
                // Copies the one screen pixel at the box's centre, up to 50 times 100 ms apart,
                // until it reads white.
                for (int i = 0; i < 50 && shot.GetPixel(0, 0).ToArgb() != Color.White.ToArgb(); i++, Thread.Sleep(100))
                    g.CopyFromScreen(p, Point.Empty, shot.Size);
                Assert.Equal(Color.White.ToArgb(), shot.GetPixel(0, 0).ToArgb());
            }
            // R4711 typed into the box and sent with noButton becomes the refund's archive ID, as
            // the customer receipt then shows.
            box.Invoke((Action)(() => box.Text = "R4711"));
            Press(Find("8.90", "noButton"));
            Assert.Same(made, await Task.WhenAny(made, Task.Delay(40000)));
            Assert.True(made.Result);
            Assert.Contains("Archive: R4711", m_Lumo.ReceiptCustomer);
        }

        [Fact]
        public async Task PinBypassIsAnsweredWithTheYesButton()
        {
            bool askedCaller = false;
            m_Lumo.OnBypassPINRequest += (ref bool accepted) => askedCaller = true;
            Assert.True(await MakeAndPress(TerminalStandIn.Question.PinBypass, "yesButton"));
            Assert.Equal("1", m_StandIn.Answer(TerminalStandIn.Question.PinBypass));
            // In dialog mode the yes button answers the question, so the caller's
            // OnBypassPINRequest handler is never raised.
            Assert.False(askedCaller);
        }

        [Fact]
        public async Task ManualEntryPurchaseStartsOnceWithoutCancel()
        {
            // With MSD entry the terminal must receive exactly one MakeTransaction and no
            // CancelTransaction.
            m_Lumo.CardEntryMode = EMVLumo.CardEntryModes.MSD;
            m_Lumo.Amount = 321;
            Task<bool> made = Task.Run(() => m_Lumo.MakeTransaction(EMVLumo.TransactionTypes.PURCHASE));
            Assert.Same(made, await Task.WhenAny(made, Task.Delay(40000)));
            Assert.True(made.Result);
            Assert.Single(Array.FindAll(m_StandIn.Requests, r => r == "MakeTransaction"));
            Assert.DoesNotContain("CancelTransaction", m_StandIn.Requests);
        }

        [Fact]
        public async Task CloseAfterAReaderModeChangeCancelsTheRestartedPayment()
        {
            m_StandIn.CardDelayMs = 20000;
            m_Lumo.Amount = 432;
            Task<bool> made = Task.Run(() => m_Lumo.MakeTransaction(EMVLumo.TransactionTypes.PURCHASE));
            RadioButton manual = (RadioButton)Find("4.32", "radioButtonManual");
            // Cancels the payment and starts it again in manual mode; the cancelled one's end is swallowed.
            manual.Invoke((Action)(() => manual.Checked = true));
            Form dialog = manual.FindForm();
            dialog.Invoke((Action)(() => dialog.Close()));
            Assert.Same(made, await Task.WhenAny(made, Task.Delay(40000)));
            Assert.False(made.Result);
            // The second CancelTransaction comes from closing the dialog, and MakeTransaction then
            // returns false.
            Assert.Equal(2, Array.FindAll(m_StandIn.Requests, r => r == "CancelTransaction").Length);
        }

        [Fact]
        public async Task HotCardRefusedWithTheNoButtonReachesTheTerminal()
        {
            Assert.False(await MakeAndPress(TerminalStandIn.Question.HotCard, "noButton"));
            Assert.Equal("0", m_StandIn.Answer(TerminalStandIn.Question.HotCard));
        }
    }
}
