/*
 * Runs a delegate on the UI thread of the first open form, using Invoke when called from another
 * thread and running it inline otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Common.Util
{
    public static class InvokeExtensions
    {
        /// <summary>
        /// _form is not used. The target is always the first entry of Application.OpenForms, so at
        /// least one form must be open or First throws. Invoke blocks until the UI thread finishes
        /// the action.
        /// </summary>
        public static void InvokeSafety(this Control _form, Action action)
        {
            var mainForm = GetMainForm();

            if (mainForm.InvokeRequired)
            {
                mainForm.Invoke(action);
            }
            else
            {
                action.Invoke();
            }
        }

        /// <summary>
        /// Invoke returns the result as object, and it is cast back to T here.
        /// </summary>
        public static T InvokeSafety<T>(this Control _form, Func<T> func)
        {
            var mainForm = GetMainForm();

            if (mainForm.InvokeRequired)
            {
                return (T) mainForm.Invoke(func);
            }
            else
            {
                return func.Invoke();
            }
        }

        private static Form GetMainForm()
        {
            IEnumerable<Form> openedForms = from form in Application.OpenForms.Cast<Form>() select form;
            return openedForms.First();
        }
    }
}
