// Stands in for Acr.UserDialogs: the alerts, confirms and loading notices the app calls. Open dialogs
// are kept in Dialogs (top first), where the host's user or a test answers them; an awaited dialog
// completes only when answered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public interface IUserDialogs
    {
        void Alert(string message, string title = null, string okText = null);

        Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null);

        Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null);

        Task<bool> ConfirmAsync(ConfirmConfig config, CancellationToken? cancelToken = null);

        void ShowLoading(string title = null);

        void HideLoading();

        IProgressDialog Loading(string title = null);
    }

    public interface IProgressDialog
    {
        void Show();

        void Hide();
    }

    public static class UserDialogs
    {
        private static IUserDialogs instance;

        public static IUserDialogs Instance
        {
            get { return instance ?? throw new InvalidOperationException("UserDialogs.Init(activity) has not been called."); }
        }

        public static void Init(Android.App.Activity activity)
        {
            // The activity argument is ignored and only a DialogService is created. The library's
            // Android Init keeps the activity and shows its native dialogs on it.
            instance = new DialogService();
        }
    }

    public class ConfirmConfig
    {
        public string Title { get; set; }

        public string Message { get; set; }

        public string OkText { get; set; } = "OK";

        public string CancelText { get; set; } = "Cancel";

        public ConfirmConfig UseYesNo()
        {
            OkText = "Yes";
            CancelText = "No";
            return this;
        }

        public ConfirmConfig SetMessage(string message)
        {
            Message = message;
            return this;
        }
    }

    public class LoginConfig
    {
        public string Title { get; set; }

        public string Message { get; set; }

        public string LoginPlaceholder { get; set; }

        public string PasswordPlaceholder { get; set; }
    }

    public class Credentials
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }

    public class LoginResult
    {
        public LoginResult(bool ok, string login, string password)
        {
            Ok = ok;
            Value = new Credentials { UserName = login, Password = password };
        }

        public bool Ok { get; }

        public Credentials Value { get; }

        public string LoginText => Value.UserName;

        public string Password => Value.Password;
    }

    /// <summary>
    /// One open alert or confirm.
    /// </summary>
    public class Dialog
    {
        internal readonly TaskCompletionSource<bool> Result =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool IsConfirm { get; internal set; }

        public string Title { get; internal set; }

        public string Message { get; internal set; }

        public string OkText { get; internal set; }

        /// <summary>
        /// Null for an alert.
        /// </summary>
        public string CancelText { get; internal set; }
    }

    /// <summary>
    /// The open dialogs and the loading notice, as the user sees them; answered by the host or a test.
    /// </summary>
    public static class Dialogs
    {
        private static readonly object sync = new object();
        private static readonly List<Dialog> open = new List<Dialog>();
        private static string loading;

        public static Dialog Top
        {
            get { lock (sync) return open.LastOrDefault(); }
        }

        /// <summary>
        /// The loading notice's text while one is shown, else null.
        /// </summary>
        public static string Loading
        {
            get { lock (sync) return loading; }
            internal set { lock (sync) loading = value; }
        }

        /// <summary>
        /// Answers the top dialog: true is OK / yes, false is cancel / no (an alert only closes).
        /// </summary>
        public static void Answer(bool ok)
        {
            Dialog top = Top ?? throw new InvalidOperationException("No dialog is open.");
            Close(top);
            top.Result.TrySetResult(ok);
        }

        internal static Task<bool> Show(Dialog dialog, CancellationToken? cancelToken)
        {
            lock (sync)
                open.Add(dialog);
            cancelToken?.Register(() =>
            {
                Close(dialog);
                dialog.Result.TrySetCanceled();
            });
            return dialog.Result.Task;
        }

        private static void Close(Dialog dialog)
        {
            lock (sync)
                open.Remove(dialog);
        }
    }

    internal class DialogService : IUserDialogs
    {
        public void Alert(string message, string title = null, string okText = null)
        {
            AlertAsync(message, title, okText);
        }

        public Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null)
        {
            return Dialogs.Show(new Dialog { Title = title, Message = message, OkText = okText ?? "OK" }, cancelToken);
        }

        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null)
        {
            return Dialogs.Show(new Dialog
            {
                IsConfirm = true,
                Title = title,
                Message = message,
                OkText = okText ?? "OK",
                CancelText = cancelText ?? "Cancel"
            }, cancelToken);
        }

        public Task<bool> ConfirmAsync(ConfirmConfig config, CancellationToken? cancelToken = null)
        {
            return ConfirmAsync(config.Message, config.Title, config.OkText, config.CancelText, cancelToken);
        }

        public void ShowLoading(string title = null)
        {
            // Nothing is drawn here. The loading notice is only the text in Dialogs.Loading, which
            // is empty when no title is given and which tests poll. The library shows a native
            // progress dialog instead.
            Dialogs.Loading = title ?? string.Empty;
        }

        public void HideLoading()
        {
            Dialogs.Loading = null;
        }

        public IProgressDialog Loading(string title = null)
        {
            var dialog = new ProgressDialog(title);
            dialog.Show();
            return dialog;
        }

        private class ProgressDialog : IProgressDialog
        {
            private readonly string title;

            public ProgressDialog(string title)
            {
                this.title = title;
            }

            public void Show() => Dialogs.Loading = title ?? string.Empty;

            public void Hide() => Dialogs.Loading = null;
        }
    }
}
