/*
 * The status window as Dome.Connected shows it: DomeStatusWindow.Show with a simulator controller,
 * read and clicked through the form's own controls on its UI thread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ASCOM.DeviceInterface;
using Xunit;

namespace DomeAscom.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards, so each test gets its
    /// own controller, and Dispose closes any window it left open.
    /// </summary>
    public sealed class StatusWindowTests : IDisposable
    {
        private readonly SimulatedDomeController controller = new SimulatedDomeController();

        public void Dispose()
        {
            TestSupport.CloseStatusWindow();
            controller.Dispose();
        }

        [Fact]
        public void ShowsTheConnectedState()
        {
            // The controller is connected and synced to 123.4 before the window opens, so its
            // first readings should show both.
            controller.Connected = true;
            controller.SyncToAzimuth(123.4);
            DomeStatusForm form = Show();

            // OnForm runs each read on the form's own thread, so the test thread never touches the
            // labels directly.
            TestSupport.WaitUntil(() => OnForm(form, () => Labels(form).Contains("CONNECTED")), "CONNECTED");
            Assert.Contains("123.4 deg", OnForm(form, () => Labels(form)));
            Assert.Equal("CLOSE", OnForm(form, () => Indicators(form)[0].ValueText));

            DomeStatusWindow.Hide();
            // Hide must both dispose the form and leave no open status form behind.
            TestSupport.WaitUntil(() => form.IsDisposed && FindForm() == null, "Hide to close the window");
        }

        [Fact]
        public void HideRightAfterShowOpensNoWindow()
        {
            TestSupport.CloseStatusWindow();
            // Hide comes straight after Show; two seconds later, no window may have appeared.
            DomeStatusWindow.Show(controller);
            DomeStatusWindow.Hide();
            Thread.Sleep(2000);
            Assert.Null(FindForm());
        }

        [Fact]
        public void CommandsReportTheirOutcome()
        {
            controller.Connected = true;
            controller.SyncToAzimuth(0);
            DomeStatusForm form = Show();
            TextBox step = OnForm(form, () => TextBoxes(form)[0]);
            TextBox target = OnForm(form, () => TextBoxes(form)[1]);
            // The command status line is found by its starting text, READY, and the same Label
            // object is read after each click.
            Label status = OnForm(form, () => TestSupport.AllControls(form).OfType<Label>().Single(l => l.Text == "READY"));

            // 725 comes back as 5.0 once two full turns (720) are taken off, and the controller
            // then settles at 5.
            Assert.Equal("GOTO 5.0 SENT", Click(form, status, "GOTO", target, "725"));
            TestSupport.WaitUntil(() => !controller.Slewing, "the slew to 5");
            Assert.Equal(5.0, controller.Azimuth);

            Assert.Equal("INVALID TARGET", Click(form, status, "GOTO", target, "north"));
            // A negative step is rejected.
            Assert.Equal("INVALID STEP", Click(form, status, ">", step, "-5"));

            // The goto from 5 to 180 is still slewing when EMG STOP is clicked, and the click must
            // stop it.
            Assert.Equal("GOTO 180.0 SENT", Click(form, status, "GOTO", target, "180"));
            Assert.True(controller.Slewing);
            Assert.Equal("EMG STOP SENT", Click(form, status, "EMG STOP", null, null));
            Assert.False(controller.Slewing);

            controller.Connected = false;
            // Once the controller is disconnected, even OPEN is refused with NOT CONNECTED.
            Assert.Equal("NOT CONNECTED", Click(form, status, "OPEN", null, null));
        }

        private DomeStatusForm Show()
        {
            TestSupport.CloseStatusWindow();
            DomeStatusWindow.Show(controller);
            // The wait lasts until a form exists and is visible; Visible is also read on the
            // form's own thread.
            TestSupport.WaitUntil(() => FindForm() != null && OnForm(FindForm(), () => FindForm().Visible), "the status window");
            return FindForm();
        }

        private static DomeStatusForm FindForm()
        {
            // Forms that are still listed but already disposed are skipped.
            return Application.OpenForms.OfType<DomeStatusForm>().FirstOrDefault(f => !f.IsDisposed);
        }

        /// <summary>
        /// Types the text into the box, clicks the button and returns the command status line.
        /// </summary>
        private static string Click(DomeStatusForm form, Label status, string button, TextBox textBox, string text)
        {
            return OnForm(form, () =>
            {
                if (textBox != null)
                {
                    textBox.Text = text;
                }

                // The text is set before the click so the handler reads it, and PerformClick runs
                // the handler before the status text is read; Single fails unless exactly one
                // button has this text.
                TestSupport.AllControls(form).OfType<Button>().Single(b => b.Text == button).PerformClick();
                return status.Text;
            });
        }

        private static string[] Labels(Form form)
        {
            return TestSupport.AllControls(form).OfType<Label>().Select(l => l.Text).ToArray();
        }

        private static StatusIndicatorControl[] Indicators(Form form)
        {
            return TestSupport.AllControls(form).OfType<StatusIndicatorControl>().ToArray();
        }

        private static TextBox[] TextBoxes(Form form)
        {
            return TestSupport.AllControls(form).OfType<TextBox>().ToArray();
        }

        private static T OnForm<T>(Form form, Func<T> read)
        {
            // Invoke runs the delegate on the form's thread and waits for it to finish; the result
            // comes back as object, hence the cast.
            return (T)form.Invoke(read);
        }
    }
}
