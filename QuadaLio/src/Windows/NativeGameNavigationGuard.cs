/*
 * Wraps the navigation delegate already attached to the game's WKWebView so that each policy
 * request gets one answer from WebKit's decision handler, while the other navigation callbacks
 * pass straight through to the original delegate. Install reads the web view from the platform
 * object, builds the wrapper and swaps it in. The wrapper resolves the original delegate's
 * callbacks by exact signature and calls them through reflection, rethrowing their exceptions
 * unwrapped. Disposing the returned handle puts the original delegate back if the wrapper is still
 * the current one.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Foundation;
using ObjCRuntime;
using WebKit;

namespace QuadaLio.Windows;

/// <summary>Interposes the platform navigation delegate with one-shot WebKit policy completion.</summary>
internal static class NativeGameNavigationGuard
{
    /// <summary>Installs the guard and returns its owner-managed lifetime handle.</summary>
    public static object Install(object platform)
    {
        // The platform object arrives as a plain object, so its WebView property is read by
        // reflection. A missing property, a null value or a non-WKWebView all end in the same
        // NotSupportedException.
        var view = platform.GetType().GetProperty("WebView")?.GetValue(platform) as WKWebView;
        if (view is null)
        {
            throw new NotSupportedException("The native game view is unavailable.");
        }
        var delegateObject = view.NavigationDelegate
            ?? throw new NotSupportedException("The native navigation delegate is unavailable.");
        // The constructor throws NotSupportedException if the original delegate lacks any of the
        // seven callbacks, and this happens before the delegate is swapped, so the view is left
        // untouched.
        var guard = new SingleDecisionNavigationDelegate(view, delegateObject);
        try
        {
            // The caller owns the returned guard, and disposing it is what restores the original
            // delegate.
            view.NavigationDelegate = guard;
            return guard;
        }
        catch
        {
            // If the swap fails, the guard is disposed. Dispose restores only when the view
            // already points at the guard, so here the original delegate stays in place.
            guard.Dispose();
            throw;
        }
    }

    private sealed class SingleDecisionNavigationDelegate : NSObject, IWKNavigationDelegate
    {
        private readonly WKWebView _view;
        private readonly IWKNavigationDelegate _original;
        private readonly MethodInfo _decide;
        private readonly MethodInfo _started;
        private readonly MethodInfo _redirected;
        private readonly MethodInfo _failed;
        private readonly MethodInfo _provisionalFailed;
        private readonly MethodInfo _committed;
        private readonly MethodInfo _finished;
        /// <summary>
        /// Stays 0 until the first Dispose. DecidePolicy reads it, so that once the guard is
        /// disposed every request is cancelled without consulting the original delegate.
        /// </summary>
        private int _disposed;

        public SingleDecisionNavigationDelegate(WKWebView view, IWKNavigationDelegate original)
        {
            _view = view;
            _original = original;
            var type = original.GetType();
            _decide = Required(type, "DecidePolicy", typeof(WKWebView), typeof(WKNavigationAction),
                typeof(Action<WKNavigationActionPolicy>));
            _started = Required(type, "DidStartProvisionalNavigation", typeof(WKWebView), typeof(WKNavigation));
            _redirected = Required(type, "DidReceiveServerRedirectForProvisionalNavigation",
                typeof(WKWebView), typeof(WKNavigation));
            _failed = Required(type, "DidFailNavigation", typeof(WKWebView), typeof(WKNavigation), typeof(NSError));
            _provisionalFailed = Required(type, "DidFailProvisionalNavigation",
                typeof(WKWebView), typeof(WKNavigation), typeof(NSError));
            _committed = Required(type, "DidCommitNavigation", typeof(WKWebView), typeof(WKNavigation));
            _finished = Required(type, "DidFinishNavigation", typeof(WKWebView), typeof(WKNavigation));
        }

        public void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction,
            Action<WKNavigationActionPolicy> decisionHandler)
        {
            // Shared by the wrapped handler and the finally block: whichever flips it from 0 to 1
            // first is the one that calls decisionHandler.
            var completed = 0;
            try
            {
                if (Volatile.Read(ref _disposed) != 0)
                {
                    return;
                }

                // Example: the original calls the wrapper with Allow synchronously, completed goes
                // from 0 to 1, WebKit gets Allow, and the finally block sees 1 and adds nothing. A
                // decision the original delegate makes only after returning arrives after finally
                // has already sent Cancel, and it is ignored.
                Forward(_decide, webView, navigationAction, new Action<WKNavigationActionPolicy>(policy =>
                {
                    if (Interlocked.Exchange(ref completed, 1) != 0)
                    {
                        return;
                    }
                    decisionHandler(policy);
                    if (policy == WKNavigationActionPolicy.Cancel)
                    {
                        // Throwing after a Cancel unwinds the rest of the original delegate's code
                        // when it calls the handler synchronously. Forward rethrows the exception
                        // unwrapped, and the first catch below swallows it.
                        throw new CancelledDecisionException();
                    }
                }));
            }
            catch (CancelledDecisionException)
            {
            }
            catch (Exception exception)
            {
                // Only the exception type is logged; the finally block then cancels the
                // navigation.
                Trace.TraceError("The native game navigation policy failed: {0}", exception.GetType().Name);
            }
            finally
            {
                // WebKit always gets an answer: when no decision was made (disposed, exception, or
                // a deferred decision), the navigation is cancelled.
                if (Interlocked.Exchange(ref completed, 1) == 0)
                {
                    decisionHandler(WKNavigationActionPolicy.Cancel);
                }
            }
        }

        /// <summary>
        /// Reports no support for the policy callback variant that takes preferences, so WebKit
        /// calls the three-argument DecidePolicy above, the only policy entry point the guard
        /// wraps.
        /// </summary>
        public override bool RespondsToSelector(Selector selector)
            => selector.Name != "webView:decidePolicyForNavigationAction:preferences:decisionHandler:"
                && base.RespondsToSelector(selector);

        public void DidStartProvisionalNavigation(WKWebView webView, WKNavigation navigation)
            => Forward(_started, webView, navigation);

        public void DidReceiveServerRedirectForProvisionalNavigation(WKWebView webView, WKNavigation navigation)
            => Forward(_redirected, webView, navigation);

        public void DidFailNavigation(WKWebView webView, WKNavigation navigation, NSError error)
            => Forward(_failed, webView, navigation, error);

        public void DidFailProvisionalNavigation(WKWebView webView, WKNavigation navigation, NSError error)
            => Forward(_provisionalFailed, webView, navigation, error);

        public void DidCommitNavigation(WKWebView webView, WKNavigation navigation)
            => Forward(_committed, webView, navigation);

        public void DidFinishNavigation(WKWebView webView, WKNavigation navigation)
            => Forward(_finished, webView, navigation);

        protected override void Dispose(bool disposing)
        {
            // Only the first explicit Dispose tries to restore. The handle checks skip the restore
            // when either native object is gone, and the identity check leaves a delegate
            // installed later by other code in place.
            if (disposing && Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                try
                {
                    if (_view.Handle != IntPtr.Zero && Handle != IntPtr.Zero
                        && _view.NavigationDelegate is NSObject current
                        && current.Handle == Handle)
                    {
                        _view.NavigationDelegate = _original;
                    }
                }
                catch (Exception exception)
                {
                    Trace.TraceError("The native game navigation delegate cleanup failed: {0}",
                        exception.GetType().Name);
                }
            }
            // Runs on every call, including repeated and finalizer calls.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Reflection wraps callee exceptions in TargetInvocationException. Rethrowing the inner
        /// exception with its own stack lets DecidePolicy catch CancelledDecisionException by type.
        /// </summary>
        private void Forward(MethodInfo method, params object[] arguments)
        {
            try
            {
                method.Invoke(_original, arguments);
            }
            catch (TargetInvocationException exception) when (exception.InnerException is not null)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// Matches only a public instance method with exactly these parameter types on the
        /// delegate's runtime type; any miss aborts construction.
        /// </summary>
        private static MethodInfo Required(Type type, string name, params Type[] parameters)
            => type.GetMethod(name,
                   System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
                   binder: null,
                   types: parameters,
                   modifiers: null)
               ?? throw new NotSupportedException("The native navigation callback is unavailable.");

        /// <summary>
        /// A private marker type, so no exception raised by the original delegate can be mistaken
        /// for the guard's own unwinding signal.
        /// </summary>
        private sealed class CancelledDecisionException : Exception;
    }
}
