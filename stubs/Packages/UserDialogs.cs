// Stand-in for Acr.UserDialogs (not served): loading dialogs, shown as lines on the phone's text screen.
using System;

namespace Acr.UserDialogs
{
    public interface IProgressDialog : IDisposable
    {
        int PercentComplete { get; set; }
    }

    public interface IUserDialogs
    {
        IProgressDialog Loading(string title = null, bool show = true);
        void ShowLoading(string title = null);
        void HideLoading();
    }

    public class UserDialogs : IUserDialogs
    {
        public static IUserDialogs Instance { get; } = new UserDialogs();

        public IProgressDialog Loading(string title = null, bool show = true)
        {
            if (show) ShowLoading(title);
            return new ProgressDialog(title);
        }

        public void ShowLoading(string title = null) => Console.WriteLine("~~ " + title);

        /// <summary>
        /// Does nothing in this stub, unlike Acr.UserDialogs, where it hides the loading dialog.
        /// </summary>
        public void HideLoading()
        {
        }

        class ProgressDialog : IProgressDialog
        {
            readonly string _title;
            int _percent;

            public ProgressDialog(string title)
            {
                _title = title;
            }

            public int PercentComplete
            {
                get => _percent;
                set { _percent = value; Console.WriteLine("~~ " + _title + " " + value + "%"); }
            }

            public void Dispose()
            {
            }
        }
    }
}
