/*
 * Base page that keeps its own Popup overlays on a stack. It hides the application bar while any
 * popup is open and restores it when the last one closes. The back key closes the topmost popup
 * instead of leaving the page. The page also wraps the XNA Guide message box and keyboard dialogs,
 * marshalling each result back to the UI thread before running the caller's action. A dependency
 * property bound to the root frame's vertical translation gives a guess at whether the on-screen
 * keyboard is showing, and BacktrackOnNavigate lets a subclass drop back-stack entries when
 * navigating forward away.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GalaSoft.MvvmLight.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using System.Windows.Data;

namespace Fendelix.Phone.Views
{
	/// <summary>
	/// If you're going to use popups cleanly, your application should extend this class rather than
	/// PhoneApplicationPage.
	/// </summary>
	public class PopupPhoneApplicationPage : PhoneApplicationPage
	{
		/// <summary>
		/// Set when the last popup closes; WasPopupOpen uses it to treat the next quarter second as
		/// still open.
		/// </summary>
		protected DateTime m_LastPopupOpen = DateTime.MinValue;
        protected int BacktrackOnNavigate
        {
            get { return m_BacktrackOnNavigate; }

            set { m_BacktrackOnNavigate = value; }
        }

        /// <summary>
        /// Open popups in opening order; the last element is the topmost one, which the back key
        /// closes.
        /// </summary>
        List<Popup> m_PopupStack;
		private int	m_BacktrackOnNavigate;
		/// <summary>
		/// Application bar visibility captured when the first popup opens and restored when the
		/// stack empties.
		/// </summary>
		private bool WasMenuVisible;

	  public bool WasPopupOpen
	  {
	    get { 
        if( IsPopupOpen )
        {
          return true; 
        }

        // popups are closed before pageonclick is called. so we need ta spec
        TimeSpan spec = DateTime.Now.Subtract( m_LastPopupOpen );
        // For example, a popup closed 100 ms ago still counts as open, but one closed 300 ms ago
        // does not.
        return spec.TotalMilliseconds < 250; // less that 1/4 sec
	    }
	  }


		/// <summary>
		/// Constructor
		/// </summary>
		public PopupPhoneApplicationPage()
		{
			m_PopupStack = new List<Popup>();
		}

		public void ShowOkPopup(string title, string message)
		{
			ShowOkPopup(title, message, ()=>{});
		}

		public void ShowOkPopup(string title, string message, Action action)
		{
			try
			{
				Guide.BeginShowMessageBox(
					title,
					message, 
					new[] { "OK" }, 
					0, MessageBoxIcon.None, 
					asyncResult => DispatcherHelper.CheckBeginInvokeOnUI(() =>
					{
						// Marshalled to the UI thread like the other dialogs, so the action may
						// touch UI directly.
						int? clickedIndex = Guide.EndShowMessageBox(asyncResult);
						// Only the OK button runs the action; a null index from a dismissed box
						// does not.
						if (clickedIndex == 0)
						{
							action();
						}
					}),
					null);

			}
			catch (GuideAlreadyVisibleException)
			{
				// I really don't like just swallowing these, but its just a popup. Who cares?
			}
		}

		public void ShowYesNoPopup(string title, string message, string yestext, string notext, Action yesAction, Action noAction)
		{
			try
			{
				Guide.BeginShowMessageBox(
					title,
					message, 
					new[]{ yestext, notext }, 
					0, MessageBoxIcon.None, 
					asyncResult => DispatcherHelper.CheckBeginInvokeOnUI(() =>
					{	
						int? clickedIndex = Guide.EndShowMessageBox(asyncResult);
					    // Any other result, including a null index from a dismissed box, runs
					    // noAction.
					    if (clickedIndex == 0)
                        {
						    yesAction();
					    } else { 
							noAction();
						}
					}),
					null);

			}
			catch (GuideAlreadyVisibleException)
			{
				// I really don't like just swallowing these, but its just a popup. Who cares?
			}
		}

		public void ShowInputPopup(string title, string message, string defaultText, Action<string> endAction)
		{
			try
			{
				PlayerIndex playerIndex = PlayerIndex.One;

				Guide.BeginShowKeyboardInput(
					playerIndex,
					title,
					message, 
					defaultText,
					asyncResult => DispatcherHelper.CheckBeginInvokeOnUI(() =>
					{
						var result = Guide.EndShowKeyboardInput(asyncResult);
						endAction(result);
					}),
					null);
			}
			catch (GuideAlreadyVisibleException )
			{
				
			}
		}

		public void ShowOptionsPopup(string title, string text, string[] options, Action[] actions)
		{
			try
			{
				// Options without a matching action are dropped: 3 options and 2 actions show only
				// the first 2 buttons, in lower case.
				int count = Math.Min(options.Length, actions.Length );
				var lowerOptions = new string[count];
				for( int kk = 0; kk < count; ++kk )
				{
					lowerOptions[kk] = options[kk].ToLower();
				}

				Guide.BeginShowMessageBox(title, text, 
                              lowerOptions, 
                              0, MessageBoxIcon.None,
                              asyncResult => DispatcherHelper.CheckBeginInvokeOnUI(() =>
                                                                                       {
                                                                                           int? clickedIndex = Guide.EndShowMessageBox(asyncResult);
                                                                                           // A null index compares false, so dismissing the box
                                                                                           // runs no action.
                                                                                           if (clickedIndex >= 0)
                                                                                           {
                                                                                               actions[clickedIndex.Value]();
                                                                                           }
                                                                                       }),
                              null);
			}
			catch (GuideAlreadyVisibleException)
			{
				// I really don't like just swallowing these, but its just a popup. Who cares?
			}

		}


		private void panel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Marks the press handled so it does not bubble past the panel.
			e.Handled = true;
		}
		private void panel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;
		}


		public Popup ShowPopup(Control root)
		{
			// Wraps root in a fixed 480 by 800 canvas inside a new popup and opens it through the
			// stack. The popup is returned so the caller can close it by clearing IsOpen.
			var popup = new Popup();

			var popupCanvas = new Canvas();
			popupCanvas.Width = 480;
			popupCanvas.Height = 800;
			popup.Child = popupCanvas;


			popupCanvas.Children.Add( root );

			PushPopup( popup );

			return popup;
		}

		private void PushPopup(Popup popup)
		{
			// Visibility is read only for the first popup; a later popup would otherwise record
			// the bar as already hidden by this method.
			if (m_PopupStack.Count == 0 && ApplicationBar != null)
			{
				WasMenuVisible = ApplicationBar.IsVisible;
			}

			m_PopupStack.Add(popup);

			// Closed feeds PopupClosed, which keeps the stack in step however the popup gets
			// closed.
			popup.Closed += PopupClosed;

			if (ApplicationBar != null)
			{
				ApplicationBar.IsVisible = false;
			}

			popup.IsOpen = true;
		}

		private void PopupClosed(object sender, EventArgs e)
		{
			var poppedPopup = sender as Popup;
			m_PopupStack.Remove(poppedPopup);

			if (m_PopupStack.Count == 0)
			{
				m_LastPopupOpen = DateTime.Now;
				if (ApplicationBar != null)
				{
					ApplicationBar.IsVisible = WasMenuVisible;
				}
			}

		}

		protected override void OnBackKeyPress(CancelEventArgs e)
		{
			// ignore back button if popup is open
			if (m_PopupStack.Count > 0)
			{
				var popup = m_PopupStack[m_PopupStack.Count - 1];
				// Closing raises Closed, so PopupClosed removes the popup from the stack;
				// cancelling keeps the page from navigating back.
				popup.IsOpen = false;
				e.Cancel = true;
			}
			base.OnBackKeyPress(e);
		}

		protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
		{
			base.OnNavigatedFrom(e);

			if( e.NavigationMode == System.Windows.Navigation.NavigationMode.New ||
				e.NavigationMode == System.Windows.Navigation.NavigationMode.Forward )
			{
				// For example, a value of 2 removes two entries from the back stack, each call
				// taking the most recent one.
				for( int kk = 0; kk < BacktrackOnNavigate; ++kk )
				{
					NavigationService.RemoveBackEntry();
				}
			}
		}


		private void BeginListenForSIPChanged()
		{
			Microsoft.Phone.Controls.PhoneApplicationFrame frame = ( App.Current as App ).RootFrame;
			Binding binding = new Binding();
			// Expects the frame's RenderTransform to be a TransformGroup whose first child is a
			// TranslateTransform; that transform's Y then drives RootFrameTransformProperty.
			binding.Source = ( frame.RenderTransform as TransformGroup ).Children[0] as TranslateTransform;
			binding.Path = new PropertyPath( "Y" );
			this.SetBinding( RootFrameTransformProperty, binding );
		}


		
		public static readonly DependencyProperty RootFrameTransformProperty =
			DependencyProperty.Register(
				"RootFrameTransform",
				typeof(double),
				typeof(PopupPhoneApplicationPage),
				new PropertyMetadata(OnRootFrameTransformChanged));



		public bool IsSipVisibleGuess { get; private set; }
		public event Action OnSipVisibleChanged = () => { };

       
		private static void OnRootFrameTransformChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
		{
			// A negative Y is read as the keyboard pushing the frame up. Positive values leave the
			// guess unchanged, but the event is still raised for every change.
			double newValue = (double)e.NewValue;

			PopupPhoneApplicationPage me = source as PopupPhoneApplicationPage;

			// sip becomes visible
			if (newValue < 0)
			{
				me.IsSipVisibleGuess = true;
			}
			else if (newValue == 0)
			{
				me.IsSipVisibleGuess = false;
			}

			if (me.OnSipVisibleChanged != null)
			{
				me.OnSipVisibleChanged();
			}
		}

		public bool IsPopupOpen
		{
			get { return m_PopupStack.Count > 0; }
		}

		public bool IsTapAllowed
		{
			get { return m_PopupStack.Count == 0; }
		}
	}
}
