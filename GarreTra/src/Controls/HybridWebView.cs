using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace GarreTra.Controls
{
    /// <summary>
    /// A WebView whose address is the bindable Uri. It keeps its own history of the addresses set
    /// through NavigateTo, and the page's messages arrive through InvokeAction, which the platform
    /// bridge calls with the text the page posts.
    /// </summary>
    public class HybridWebView : WebView
    {
        public static readonly BindableProperty UriProperty =
            BindableProperty.Create(nameof(Uri), typeof(string), typeof(HybridWebView), default(string));

        private readonly Stack<string> history = new Stack<string>();
        private Action<string> action;

        public string Uri
        {
            get => (string)GetValue(UriProperty);
            set => SetValue(UriProperty, value);
        }

        public bool CustomCanGoBack => history.Count > 0;

        /// <summary>
        /// With clearHistory the address becomes the first one again, so back leads nowhere from
        /// it; otherwise the current address is remembered for GoBack.
        /// </summary>
        public void NavigateTo(string url, bool clearHistory)
        {
            if (clearHistory)
                history.Clear();
            else if (!string.IsNullOrEmpty(Uri) && Uri != url)
                history.Push(Uri);

            Uri = url;
        }

        public new void GoBack()
        {
            if (CustomCanGoBack)
                Uri = history.Pop();
        }

        /// <summary>
        /// Only one action is kept; registering again replaces it.
        /// </summary>
        public void RegisterAction(Action<string> callback)
        {
            action = callback;
        }

        public void InvokeAction(string data)
        {
            action?.Invoke(data);
        }

        public void EvaluateJavascript(string script)
        {
            Eval(script);
        }
    }
}
