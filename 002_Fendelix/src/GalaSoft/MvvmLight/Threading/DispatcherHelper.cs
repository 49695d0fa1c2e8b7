/*
 * Keeps the UI dispatcher and runs actions on it: Initialize must come before
 * CheckBeginInvokeOnUI, which runs the action inline on the UI thread and otherwise queues it;
 * later Initialize calls keep the first dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace GalaSoft.MvvmLight.Threading
{
    public static class DispatcherHelper
    {
        public static Dispatcher UIDispatcher { get; private set; }

        public static void CheckBeginInvokeOnUI(Action action)
        {
            if (UIDispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                UIDispatcher.BeginInvoke(action);
            }
        }

        public static void Initialize()
        {
            if(UIDispatcher != null)
                return;

            UIDispatcher = Deployment.Current.Dispatcher;
        }
    }
}
