/*
 * Options panel that raises an event with the chosen smiley string or a take-picture request, and
 * hides itself when tapped. Its VerticalOffset dependency property is copied into the panel's
 * bottom margin, so binding or animating the offset moves the panel up or down.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Fendelix.Phone.ViewModel;

namespace Fendelix.Phone.Views
{
	public partial class MessageOptionsPopup : UserControl
	{
		public double VerticalOffset
		{
			get { return (double)GetValue(VerticalOffsetProperty); }
			set { SetValue(VerticalOffsetProperty, value); }
		}


		// Using a DependencyProperty as the backing store for VerticalOffset.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty VerticalOffsetProperty =
			DependencyProperty.Register("VerticalOffset", typeof(double), typeof(MessageOptionsPopup), new PropertyMetadata(0.0, OnVerticalOffsetChanged));

		private static void OnVerticalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			MessageOptionsPopup me = d as MessageOptionsPopup;
			// Margin is a Thickness value, so it is copied, changed and assigned back; an offset
			// of 300 gives a bottom margin of 300.
			var margin = me.Margin;
			margin.Bottom = (double)e.NewValue;
			me.Margin = margin;
		}

		public delegate void SmileyClicked(String smiley);
		public delegate void TakePictureClicked();
		public event SmileyClicked OnSmileyClicked;
		public event TakePictureClicked OnTakePictureClicked;


		public MessageOptionsPopup()
		{
			InitializeComponent();
		}
		private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			FrameworkElement fe = sender as FrameworkElement;
			// The smiley text comes from the tapped element's DataContext; a context that is not a
			// string gives null.
			string smiley = fe.DataContext as string;

			if (OnSmileyClicked != null) OnSmileyClicked(smiley);
		}

		private void TakeAPictureButton_Click(object sender, RoutedEventArgs e)
		{
			if (OnTakePictureClicked != null) OnTakePictureClicked();
		}

		private void Popup_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			this.Visibility = Visibility.Collapsed;
		}
	}
}
