using System.Collections.Generic;
using System.Linq;

using RALRAREX.WinForms;

namespace RALRAREX.Editor
{
    internal partial class FormEditor
    {
        #region Views across windows

        /// <summary>
        /// Enumerate the open views, window by window (the most recently used first), each
        /// window's views in tab order.
        /// </summary>
        public static IEnumerator<TextFileView> EnumOpenViews()
        {
            List<FormEditor> forms = new List<FormEditor>();
            foreach (TextFileView view in _openViews)
            {
                if (view.FindForm() is FormEditor form && !forms.Contains(form))
                {
                    forms.Add(form);
                }
            }
            foreach (FormEditor form in forms)
            {
                foreach (TabBar.TabItem item in form._tabBar.Items.ToList())
                {
                    yield return (TextFileView)item.Tag;
                }
            }
        }

        /// <summary>
        /// Show a view in its window and bring that window to the front.
        /// </summary>
        public static void ActivateView(TextFileView view)
        {
            FormEditor form = view?.FindForm() as FormEditor;
            if (form != null)
            {
                form.Activate(view);
            }
        }

        /// <summary>
        /// Move a view into a new window of its own, unless it is the only view of its window.
        /// </summary>
        /// <returns>The window that holds the view afterwards</returns>
        public static FormEditor UngroupView(TextFileView view)
        {
            FormEditor form = (FormEditor)view.FindForm();
            if (form._tabBar.TabCount < 2)
            {
                return form;
            }
            form.DetachTextFileView(view);
            FormEditor newForm = new FormEditor();
            newForm.Show();
            newForm.AttachTextFileView(view, true);
            return newForm;
        }

        /// <summary>
        /// Move the views into the window of the first one; windows left without views are closed.
        /// </summary>
        public static void GroupViews(params TextFileView[] views)
        {
            if (views.Length == 0)
            {
                return;
            }
            FormEditor target = (FormEditor)views[0].FindForm();
            // each view is put right of the selected tab: backwards keeps their order
            for (int i = views.Length - 1; i > 0; i--)
            {
                TextFileView view = views[i];
                FormEditor form = (FormEditor)view.FindForm();
                if (form != target)
                {
                    form.DetachTextFileView(view);
                    target.AttachTextFileView(view, false);
                    if (form._activeView == null)
                    {
                        form.Close();
                    }
                }
            }
            target.Activate(views[0]);
        }

        /// <summary>
        /// Close a view as Window > Close does: a window left without views is closed, and the
        /// last view of all is replaced by a new file.
        /// </summary>
        /// <returns>True if the view was closed</returns>
        public static bool CloseView(TextFileView view, bool interactive)
        {
            FormEditor form = view?.FindForm() as FormEditor;
            if (form == null || !form.CloseTextView(view, interactive))
            {
                return false;
            }
            if (form._activeView == null)
            {
                if (_openViews.Top < 0)
                {
                    form.OpenTextView(AppContext.GenerateUniqueTempFileName(), null, RawDataFile.OpenMode.TemporaryFile, _upUseWindows, false);
                }
                else
                {
                    form.Close();
                }
            }
            return true;
        }

        #endregion
    }
}
