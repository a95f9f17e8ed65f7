using System;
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
            for (int i = 0; i < 200; i++, Thread.Sleep(100))
                try
                {
                    for (int k = 0; k < Application.OpenForms.Count; k++)
                    {
                        Form f = Application.OpenForms[k];
                        Control[] a = f.Controls.Find("lblAmount", true), c = f.Controls.Find(name, true);
                        if (f.Name == "TransactionDialog" && Text(a[0]) == amount && (bool)f.Invoke((Func<bool>)(() => c[0].Visible))) return c[0];
                    }
                }
                catch (Exception) { }   // a form closing meanwhile
            throw new TimeoutException(name + " not shown");
        }

        static string Text(Control c) { return (string)c.Invoke((Func<string>)(() => c.Text)); }

        [Fact]
        public async Task DialogShowsTheAmountAndClosesByItself()
        {
            m_Lumo.Amount = 1234;
            Task<bool> made = Task.Run(() => m_Lumo.MakeTransaction(EMVLumo.TransactionTypes.PURCHASE));
            Control status = Find("12.34", "statusLabel");
            Form dialog = status.FindForm();
            var shown = new System.Collections.Generic.List<string>();
            status.Invoke((Action)(() => { shown.Add(status.Text); status.TextChanged += (s, e) => { lock (shown) shown.Add(status.Text); }; }));
            Assert.Same(made, await Task.WhenAny(made, Task.Delay(40000)));
            Assert.True(made.Result);
            lock (shown) Assert.Contains("Tapahtuma hyväksytty", shown);
            Assert.Contains("12,34 EUR", m_Lumo.ReceiptCustomer);
            Assert.True(dialog.IsDisposed);
        }

        /// <summary>Makes a purchase in which the terminal puts the question, and presses the button.</summary>
        async Task<bool> MakeAndPress(TerminalStandIn.Question question, string button)
        {
            m_StandIn.Ask(question);
            m_Lumo.Amount = 567;
            Task<bool> made = Task.Run(() => m_Lumo.MakeTransaction(EMVLumo.TransactionTypes.PURCHASE));
            Control b = Find("5.67", button);
            b.Invoke((Action)(() => typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(b, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) })));
            Assert.Same(made, await Task.WhenAny(made, Task.Delay(40000)));
            return made.Result;
        }

        [Fact]
        public async Task PinBypassIsAnsweredWithTheYesButton()
        {
            bool askedCaller = false;
            m_Lumo.OnBypassPINRequest += (ref bool accepted) => askedCaller = true;
            Assert.True(await MakeAndPress(TerminalStandIn.Question.PinBypass, "yesButton"));
            Assert.Equal("1", m_StandIn.Answer(TerminalStandIn.Question.PinBypass));
            Assert.False(askedCaller);
        }

        [Fact]
        public async Task HotCardRefusedWithTheNoButtonReachesTheTerminal()
        {
            Assert.False(await MakeAndPress(TerminalStandIn.Question.HotCard, "noButton"));
            Assert.Equal("0", m_StandIn.Answer(TerminalStandIn.Question.HotCard));
        }
    }
}
