/*
 * Keeps at most one status form alive, on its own background thread with its own message loop, so
 * the window stays responsive while COM calls run elsewhere. Show and Hide may be called from any
 * thread. They share state under SyncRoot and reach the form only through BeginInvoke.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace DomeAscom
{
  internal static class DomeStatusWindow
  {
    private static readonly object SyncRoot = new object();
    private static DomeStatusForm form;
    private static Thread uiThread;
    private static IDomeController pendingController;

    public static void Show(IDomeController controller)
    {
      lock (SyncRoot)
      {
        pendingController = controller;

        if (form != null && !form.IsDisposed)
        {
          BeginInvoke(form, delegate()
          {
            form.SetController(controller);
            if (!form.Visible)
            {
              form.Show();
            }
            form.WindowState = FormWindowState.Normal;
            form.Activate();
          });
          return;
        }

        // The form thread has started but has not yet published its form. It will read
        // pendingController, which was just updated above.
        if (uiThread != null && uiThread.IsAlive)
        {
          return;
        }

        uiThread = new Thread(RunFormThread);
        uiThread.IsBackground = true;
        uiThread.Name = "DaldaZa Status Form";
        uiThread.SetApartmentState(ApartmentState.STA);
        uiThread.Start();
      }
    }

    public static void Hide()
    {
      DomeStatusForm currentForm;
      lock (SyncRoot)
      {
        pendingController = null;
        currentForm = form;
      }

      if (currentForm == null || currentForm.IsDisposed)
      {
        return;
      }

      BeginInvoke(currentForm, delegate()
      {
        currentForm.Close();
      });
    }

    private static void RunFormThread()
    {
      try
      {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
      }
      catch (InvalidOperationException)
      {
      }

      IDomeController controllerForForm;
      lock (SyncRoot)
      {
        controllerForForm = pendingController;
      }

      DomeStatusForm newForm = new DomeStatusForm(controllerForForm);
      // Clears the static fields only if they still refer to this form, so a newer form created in
      // the meantime is not forgotten.
      newForm.FormClosed += delegate(object sender, FormClosedEventArgs e)
      {
        lock (SyncRoot)
        {
          if (form == newForm)
          {
            form = null;
            uiThread = null;
          }
        }
      };

      // The handle exists before the form is published, so Show and Hide reach the form from then
      // on.
      IntPtr handle = newForm.Handle;
      IDomeController controllerNow;
      lock (SyncRoot)
      {
        // A Hide since the controller was read leaves none pending, so no window opens; a Show
        // since then leaves a newer one for the form.
        controllerNow = pendingController;
        if (controllerNow != null)
        {
          form = newForm;
        }
        else
        {
          uiThread = null;
        }
      }

      if (controllerNow == null)
      {
        newForm.Close();
        return;
      }

      if (controllerNow != controllerForForm)
      {
        newForm.SetController(controllerNow);
      }

      Application.Run(newForm);
    }

    /// <summary>
    /// Does nothing without a handle or after disposal. A published form has its handle from the
    /// start, so only calls that race with closing are dropped.
    /// </summary>
    private static void BeginInvoke(Control control, MethodInvoker action)
    {
      try
      {
        if (control.IsHandleCreated)
        {
          control.BeginInvoke(action);
        }
      }
      catch (ObjectDisposedException)
      {
      }
      catch (InvalidOperationException)
      {
      }
    }
  }
}
