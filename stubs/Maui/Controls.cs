// Stand-in for the parts of Microsoft.Maui.Controls and Microsoft.Maui.Dispatching the program names. No native control is
// drawn: a page's only visible content is a BlazorWebView, which serves its page to a browser once its page is shown, that is
// when it becomes Application.MainPage of the running application. The UI thread is the queue that
// Microsoft.UI.Xaml.Application.Start runs; Dispatcher.Dispatch queues to it, as MAUI does.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Dispatching;

namespace Microsoft.Maui
{
    public interface IApplication { }
}

namespace Microsoft.Maui.Dispatching
{
    public interface IDispatcher
    {
        bool IsDispatchRequired { get; }
        bool Dispatch(Action action);
    }

    /// <summary>The UI thread's queue. Actions queued before it runs wait for it.</summary>
    public sealed class Dispatcher : IDispatcher
    {
        internal static readonly Dispatcher Main = new();
        private static readonly BlockingCollection<Action> Queue = new();
        private static Thread? _thread;

        internal static bool IsRunning => _thread is not null;
        internal static bool IsMainThread => _thread == Thread.CurrentThread;
        public bool IsDispatchRequired => !IsMainThread;

        public bool Dispatch(Action action)
        {
            try { Queue.Add(action); return true; }
            catch (InvalidOperationException) { return false; } // the UI thread has ended
        }

        /// <summary>Makes the calling thread the UI thread: runs <paramref name="first"/>, then every queued action until Stop.</summary>
        internal static void Run(Action first)
        {
            _thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            try
            {
                Execute(first);
                foreach (var action in Queue.GetConsumingEnumerable())
                    Execute(action);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(null);
                _thread = null;
            }
        }

        internal static void Stop() => Queue.CompleteAdding();

        // An exception on the UI thread goes to Application.UnhandledException; unhandled there, it ends the program.
        private static void Execute(Action action)
        {
            try { action(); }
            catch (Exception e) when (Microsoft.UI.Xaml.Application.Current.OnUnhandledException(e)) { }
        }

        private sealed class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object? state) => Main.Dispatch(() => d(state));

            public override void Send(SendOrPostCallback d, object? state)
            {
                if (IsMainThread) d(state);
                else ApplicationModel.MainThread.InvokeOnMainThreadAsync(() => { d(state); return Task.CompletedTask; }).GetAwaiter().GetResult();
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}

namespace Microsoft.Maui.Controls
{
    public class BindableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public object? BindingContext { get; set; }
        public IDispatcher Dispatcher => Dispatching.Dispatcher.Main;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class View : BindableObject
    {
        /// <summary>Its page has been shown.</summary>
        internal virtual void OnShown() { }
    }

    public class Application : BindableObject, IApplication
    {
        private Page? _mainPage;
        private bool _windowOpen;

        public Application() => Current = this;

        public static Application? Current { get; set; }

        /// <summary>Setting it on the running application navigates from the old page to the new one.</summary>
        public Page? MainPage
        {
            get => _mainPage;
            set
            {
                var previous = _mainPage;
                _mainPage = value;
                if (_windowOpen) Page.Navigate(previous, value);
            }
        }

        /// <summary>The platform application has opened the window: MainPage is shown.</summary>
        internal void OpenWindow()
        {
            _windowOpen = true;
            Page.Navigate(null, _mainPage);
        }
    }

    public class Page : BindableObject
    {
        public string? Title { get; set; }

        /// <summary>Prints the alert on the program's console.</summary>
        public Task DisplayAlert(string title, string message, string cancel)
        {
            Console.WriteLine($"[Alert] {title}: {message} [{cancel}]");
            return Task.CompletedTask;
        }

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }
        protected virtual void OnNavigatedTo(NavigatedToEventArgs args) { }
        protected virtual void OnNavigatedFrom(NavigatedFromEventArgs args) { }
        internal virtual void OnShown() { }

        internal static void Navigate(Page? from, Page? to)
        {
            if (from == to) return;
            if (from is not null)
            {
                from.OnNavigatedFrom(new NavigatedFromEventArgs(to));
                from.OnDisappearing();
            }
            if (to is not null)
            {
                to.OnAppearing();
                to.OnShown();
                to.OnNavigatedTo(new NavigatedToEventArgs(from));
            }
        }
    }

    public class ContentPage : Page
    {
        public View? Content { get; set; }
        internal override void OnShown() => Content?.OnShown();
    }

    public sealed class NavigatedToEventArgs : EventArgs
    {
        internal NavigatedToEventArgs(Page? previousPage) => PreviousPage = previousPage;
        public Page? PreviousPage { get; }
    }

    public sealed class NavigatedFromEventArgs : EventArgs
    {
        internal NavigatedFromEventArgs(Page? destinationPage) => DestinationPage = destinationPage;
        public Page? DestinationPage { get; }
    }
}
